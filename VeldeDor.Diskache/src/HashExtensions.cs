/*
 * Hashes a string's UTF-8 bytes with the chosen HashAlgorithm, SHA-256 by default, and returns
 * Base64. A 32-byte SHA-256 digest gives 44 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VeldeDor.Diskache
{
    public static class HashExtensions
    {
        public static string Hash<TAlgorithm>(this string message) where TAlgorithm : HashAlgorithm, new() {
            var algorithm = new TAlgorithm();
            var messageBytes = Encoding.UTF8.GetBytes(message);
            return Convert.ToBase64String(algorithm.ComputeHash(messageBytes));
        }

        public static string Hash(this string message) {
            return message.Hash<SHA256Managed>();
        }
    }
}
