/*
 * Each Create wraps the same fixed-size buffer in a new MemoryStream, so all streams share one
 * content that cannot grow.
 */
using VeldeDor.Diskache.Contracts;
using System.IO;

namespace VeldeDor.Diskache.Storage {
    public class MemoryStorageFactory: IStorageFactory {
        public MemoryStorageFactory(int size) {
            Arg.NonNegative(size, "size");

            this.buffer = new byte[size];
        }

        readonly byte[] buffer;

        public Stream Create() {
            return new MemoryStream(buffer);
        }
    }
}
