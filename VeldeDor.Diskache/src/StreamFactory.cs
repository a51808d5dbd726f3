/*
 * Opens storage by path, where a prefix picks the kind of stream and a path without one is a file.
 * The prefix mem: gives an in-memory buffer and dev: opens a device. The prefixes sub: and align:
 * pass the rest of their path back through OpenStream, so prefixes nest, as in
 * sub:4096:align:512:D:\img.bin. Files and devices are opened exclusively for reading and writing,
 * with write-through and the noBuffering flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VeldeDor.Diskache {
    public static class StreamFactory
    {
        private const FileOptions noBuffering = (FileOptions)0x20000000;

        private static readonly Dictionary<string, Func<string, Stream>> schemes = new Dictionary<string, Func<string, Stream>>()
        {
            {"mem:", CreateMemoryStream},
            {"dev:", OpenDevice},
            {"sub:", OpenSubstream},
            {"align:", OpenAligned},
        };
        /// <summary>
        /// Prefixes are matched case-sensitively, and none is the start of another, so at most one
        /// matches. Its text is stripped before the handler runs.
        /// </summary>
        public static Stream OpenStream(string path)
        {
            foreach (var scheme in schemes)
                if (path.StartsWith(scheme.Key, StringComparison.Ordinal))
                {
                    path = path.Substring(scheme.Key.Length);
                    return scheme.Value(path);
                }
            return OpenFile(path);
        }

        /// <summary>
        /// Opens and disposes a whole stream just to read Length. For mem: this allocates the full
        /// buffer.
        /// </summary>
        public static long GetSize(string path)
        {
            using (var stream = OpenStream(path))
                return stream.Length;
        }
        
        /// <summary>
        /// Indicates if the path is not a stream scheme
        /// </summary>
        public static bool IsFile(string path) {
            return !schemes.Any(scheme => path.StartsWith(scheme.Key, StringComparison.Ordinal));
        }

        static Stream OpenFile(string path)
        {
            return new AlignedStream(
                new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough | noBuffering),
                4096);
        }

        static MemoryStream CreateMemoryStream(string size)
        {
            return new MemoryStream(new byte[BytesToStringConverter.ParseSize(size)]);
        }

        /// <summary>
        /// Splits at the first colon, so the inner path may contain colons. The inner length is
        /// rounded down to a multiple of the rounding: rounding 4096 and length 10,000 give an
        /// 8,192-byte SubStream at position 0. The inner stream is closed if wrapping fails.
        /// </summary>
        static Stream OpenSubstream(string path)
        {
            var colonPos = path.IndexOf(':');
            if (colonPos < 0)
                throw new NotSupportedException("Path has invalid format: ':' is missing after 'sub:'");
            if (colonPos == path.Length - 1)
                throw new NotSupportedException("Path has invalid format: inner stream path is missing after rounding");
            var rounding = checked((long) BytesToStringConverter.ParseSize(path.Substring(0, colonPos)));
            if (rounding == 0)
                throw new NotSupportedException("Path has invalid format: zero rounding does not make sense");
            var inner = StreamFactory.OpenStream(path.Substring(colonPos + 1));
            try {
                var length = checked(inner.Length / rounding * rounding);
                return new SubStream(inner, length, readPosition:false);
            } catch {
                inner.Close(); throw;
            }
        }

        /// <summary>
        /// Uses the same split as OpenSubstream. The checked cast throws OverflowException for an
        /// alignment above int.MaxValue, and the inner stream is closed if AlignedStream rejects
        /// it.
        /// </summary>
        static Stream OpenAligned(string path)
        {
            var colonPos = path.IndexOf(':');
            if (colonPos < 0)
                throw new NotSupportedException("Path has invalid format: ':' is missing after 'align:'");
            if (colonPos == path.Length - 1)
                throw new NotSupportedException("Path has invalid format: inner stream path is missing after alignment");
            var alignment = checked((int)BytesToStringConverter.ParseSize(path.Substring(0, colonPos)));
            if (alignment == 0)
                throw new NotSupportedException("Path has invalid format: zero alignment does not make sense");

            var inner = StreamFactory.OpenStream(path.Substring(colonPos + 1));
            try {
                return new AlignedStream(inner, alignment);
            } catch {
                inner.Close(); throw;
            }
        }

        static DeviceStream OpenDevice(string devicePath)
        {
            return new DeviceStream(
                devicePath, FileAccess.ReadWrite, FileShare.None,
                FileOptions.WriteThrough | noBuffering);
        }
    }
}
