/*
 * Tests for small helpers: the in-memory and temporary-file storage factories, the Choose and
 * ChooseSucceeded sequence helpers, string hashing, and Volume's sizes in whole GiB.
 */
using System;
using System.IO;
using System.Linq;
using VeldeDor.Diskache.DiskObjects;
using VeldeDor.Diskache.Storage;
using Xunit;

namespace VeldeDor.Diskache.Tests
{
    public class HelperTests
    {
        [Fact]
        public void MemoryStorageStreamsShareOneBuffer()
        {
            var factory = new MemoryStorageFactory(16);
            // One stream writes 1, 2, 3. A second stream from the same factory sees the full
            // 16-byte length and reads 2 as its second byte, which shows the buffer is shared.
            factory.Create().Write(new byte[] { 1, 2, 3 }, 0, 3);

            var other = factory.Create();
            Assert.Equal(16, other.Length);
            Assert.Equal(2, new[] { other.ReadByte(), other.ReadByte() }[1]);
            Assert.Throws<ArgumentOutOfRangeException>(() => new MemoryStorageFactory(-1));
        }

        [Fact]
        public void TemporaryFileStorageIsSizedExclusiveAndDeleted()
        {
            string path;
            using (var factory = new TemporaryFileStorageFactory(8192)) {
                using (var stream = (FileStream)factory.Create()) {
                    path = stream.Name;
                    Assert.Equal(8192, stream.Length);
                    // While one stream is open, a second Create throws IOException; once the
                    // stream is closed, Create works again.
                    Assert.Throws<IOException>(() => factory.Create());
                }
                factory.Create().Dispose();
            }
            // Disposing the factory deletes the file.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ChooseSucceededSkipsFailuresAndChooseSkipsNulls()
        {
            var numbers = new[] { "1", "x", "3" };

            // "x" fails int.Parse and is dropped; Choose drops the items mapped to null.
            Assert.Equal(new[] { 1, 3 }, numbers.ChooseSucceeded(int.Parse));
            Assert.Equal(new[] { "1", "3" }, numbers.Choose(s => s == "x" ? null : s));
        }

        [Fact]
        public void HashIsBase64OfSha256()
        {
            Assert.Equal("ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=", "abc".Hash());
        }

        [Fact]
        public void VolumeSizesRoundToWholeGiB()
        {
            // A capacity of 1.5 GiB gives CapacityGiB 1, and with 0.5 GiB free, 1 GiB is occupied.
            var volume = new Volume { Capacity = Volume.GiB * 3 / 2, FreeSpace = Volume.GiB / 2 };
            Assert.Equal(1UL, volume.CapacityGiB);
            Assert.Equal(Volume.GiB, volume.Occupied);

            volume.Capacity = 1;
            // A one-byte capacity still reports 1, not 0.
            Assert.Equal(1UL, volume.CapacityGiB);

            // With no capacity, both derived values are null.
            volume.Capacity = null;
            Assert.Null(volume.CapacityGiB);
            Assert.Null(volume.Occupied);
        }
    }
}
