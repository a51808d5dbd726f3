using System.IO;

namespace VeldeDor.Diskache {
    /// <summary>
    /// A stream over a raw device path, such as a volume or a disk. A device reports no file size,
    /// so its length is found by seeking to its end.
    /// </summary>
    public sealed class DeviceStream : FileStream {
        public DeviceStream(string path, FileAccess access, FileShare share, FileOptions options)
            : base(path, FileMode.Open, access, share, 4096, options) { }

        public override long Length {
            get {
                var length = base.Length;
                if (length != 0)
                    return length;
                var position = this.Position;
                length = this.Seek(0, SeekOrigin.End);
                this.Position = position;
                return length;
            }
        }

        /// <summary>
        /// Opens the device for reading only to learn its size.
        /// </summary>
        public static long GetLength(string path) {
            using (var device = new DeviceStream(path, FileAccess.Read, FileShare.ReadWrite, FileOptions.None))
                return device.Length;
        }
    }
}
