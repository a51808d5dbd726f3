using System.IO;

namespace VeldeDor.Diskache {
    public static class StreamExtensions {
        /// <summary>
        ///     Reads from stream required amount of bytes or fails with <see cref="IOException"/>.
        /// </summary>
        /// <param name="source">Source <see cref="Stream"/> from which to read</param>
        /// <param name="buffer">Destination <see cref="byte"/> buffer.</param>
        /// <param name="offset">Starting position in <paramref name="buffer"/>.</param>
        /// <param name="count">The number of bytes to be read from <paramref name="source"/>.</param>
        public static void ForceRead(this Stream source, byte[] buffer, int offset, int count) {
            while (count > 0) {
                var justRead = source.Read(buffer, offset, count);
                if (justRead == 0)
                    throw new IOException();
                offset += justRead;
                count -= justRead;
            }
        }
    }
}
