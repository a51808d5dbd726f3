/*
 * Exercises the path specs of StreamFactory (mem:, sub:, align:, dev: and plain file paths) and
 * the AlignedStream, DeviceStream and SubStream types they build. The tests check sizes, reads and
 * writes at unaligned offsets, and the rejection of malformed specs. Pattern fills buffers with
 * varying bytes, and ReadAt reads a fixed count at a position through ForceRead.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VeldeDor.Diskache.Tests
{
    public class StreamTests
    {
        /// <summary>
        /// Byte i holds (seed + i) * 7 cut to a byte, so neighbouring bytes differ and misplaced
        /// data shows.
        /// </summary>
        static byte[] Pattern(int count, int seed = 1) => Enumerable.Range(seed, count).Select(i => (byte)(i * 7)).ToArray();

        static byte[] ReadAt(Stream stream, long position, int count)
        {
            var result = new byte[count];
            stream.Position = position;
            // ForceRead is used so that the full count is read, not just what a single Read
            // returns.
            stream.ForceRead(result, 0, count);
            return result;
        }

        [Fact]
        public void MemoryAndSubstreamSizes()
        {
            Assert.Equal(4096, StreamFactory.OpenStream("mem:4K").Length);
            // A size with no suffix is a plain byte count; K and M scale by 1024 and by 1024 *
            // 1024.
            Assert.Equal(3000, StreamFactory.OpenStream("mem:3000").Length);
            using (var sub = StreamFactory.OpenStream("sub:4K:mem:10K"))
                Assert.Equal(8192, sub.Length);
            Assert.Equal(1L << 20, StreamFactory.GetSize("mem:1M"));
        }

        [Fact]
        public void AlignedStreamReadsBackAnUnalignedWrite()
        {
            var data = Pattern(5000);
            using (var stream = StreamFactory.OpenStream("align:4K:mem:16K")) {
                // The write runs from 3000 to 8000, so both ends fall inside 4K blocks and each
                // partial block must be merged with what is already stored.
                stream.Position = 3000;
                stream.Write(data, 0, data.Length);
                Assert.Equal(8000, stream.Position);

                Assert.Equal(data, ReadAt(stream, 3000, data.Length));
                // The 100 bytes on either side of the write stay zero, so the partial blocks were
                // not overwritten beyond the written range.
                Assert.Equal(new byte[100], ReadAt(stream, 2900, 100));
                Assert.Equal(new byte[100], ReadAt(stream, 8000, 100));
                stream.Position = 16 * 1024;
                // At the end of the 16K stream a read returns 0.
                Assert.Equal(0, stream.Read(new byte[10], 0, 10));
            }
        }

        [Fact]
        public void PlainFileIsWrittenAndReadThroughAlignment()
        {
            using (var folder = new TempFolder()) {
                var path = folder.File("image.bin", 16 * 1024);
                var data = Pattern(10);
                using (var stream = StreamFactory.OpenStream(path)) {
                    // A plain path is opened wrapped in an AlignedStream.
                    Assert.IsType<AlignedStream>(stream);
                    stream.Position = 5000;
                    stream.Write(data, 0, data.Length);
                    Assert.Equal(data, ReadAt(stream, 5000, data.Length));
                }
                var file = File.ReadAllBytes(path);
                // Writing 10 bytes inside the file leaves its length unchanged.
                Assert.Equal(16 * 1024, file.Length);
                Assert.Equal(data, file.Skip(5000).Take(10));
                Assert.True(StreamFactory.IsFile(path));
                Assert.False(StreamFactory.IsFile("mem:1K"));
            }
        }

        [Fact]
        public void DeviceSchemeOpensAPathAndMeasuresIt()
        {
            using (var folder = new TempFolder()) {
                var path = folder.File("device", 12 * 1024);
                using (var device = StreamFactory.OpenStream("dev:" + path)) {
                    Assert.IsType<DeviceStream>(device);
                    Assert.Equal(12 * 1024, device.Length);
                }
                Assert.Equal(12 * 1024, DeviceStream.GetLength(path));
                Assert.Equal(8 * 1024, StreamFactory.GetSize("sub:8K:dev:" + path));
            }
        }

        [Theory]
        [InlineData("sub:4K")]
        [InlineData("sub:4K:")]
        [InlineData("sub:0:mem:4K")]
        [InlineData("align:4K")]
        [InlineData("align:4K:")]
        [InlineData("align:0:mem:4K")]
        public void MalformedSchemesAreNotSupported(string path)
        {
            // Each spec either lacks an inner stream or gives a size of zero.
            Assert.Throws<NotSupportedException>(() => StreamFactory.OpenStream(path));
        }

        [Fact]
        public void SubStreamKeepsToItsWindow()
        {
            var inner = new MemoryStream(Pattern(100));
            var sub = new SubStream(inner, length: 50, offset: 20);
            // Position 40 in the window is offset 60 in the inner stream.
            sub.Position = 40;

            var buffer = new byte[30];
            // Only 50 - 40 = 10 bytes remain in the window, so a 30-byte read returns 10, taken
            // from inner bytes 60 to 69.
            Assert.Equal(10, sub.Read(buffer, 0, 30));
            Assert.Equal(Pattern(100).Skip(60).Take(10), buffer.Take(10));

            sub.Position = 45;
            // From position 45 only 5 of the 30 bytes fit, and they land on inner bytes 65 to 69;
            // inner byte 70 keeps its pattern value.
            sub.Write(new byte[30], 0, 30);
            Assert.Equal(0, inner.ToArray()[69]);
            Assert.NotEqual(0, inner.ToArray()[70]);

            // 51 is past the window's length of 50.
            Assert.Throws<IOException>(() => sub.Position = 51);
            // A window of 90 bytes from offset 20 would reach byte 110, past the end of the
            // 100-byte stream; a negative offset is out of range.
            Assert.Throws<ArgumentException>(() => new SubStream(inner, 90, 20));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SubStream(inner, 10, -1));

            sub.Close();
            // Closing the substream closes its inner stream too.
            Assert.False(inner.CanRead);
        }
    }
}
