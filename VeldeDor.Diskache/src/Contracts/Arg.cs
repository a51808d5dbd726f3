using System;

namespace VeldeDor.Diskache.Contracts
{
    /// <summary>
    /// Facility for invariants for arguments
    /// </summary>
    public static class Arg
    {
        /// <summary>
        /// Checks that argument is not null.
        /// </summary>
        public static void IsNotNull(object argument, string argumentName)
        {
            // Throws ArgumentNullException naming the argument.
            if (argument == null)
                throw new ArgumentNullException(argumentName);
        }

        public static void NonNegative(long argument, string argumentName)
        {
            // Zero passes; only values below zero throw.
            if (argument < 0)
                throw new ArgumentOutOfRangeException(
                    argumentName, $"must not be negative: {argumentName}");
        }

        /// <summary>
        /// Check a condition
        /// </summary>
        public static void Requires(bool condition, string argumentName, string message)
        {
            // Throws ArgumentException carrying the given message and argument name.
            if (!condition)
                throw new ArgumentException(message, argumentName);
        }
    }
}
