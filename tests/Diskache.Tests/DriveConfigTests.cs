/*
 * Tests for DriveConfig that pin down how a drive definition is read from text, written back,
 * validated against cache and image sizes, and loaded from or saved to files in a temporary
 * folder. The asserts expect the first two lines that are neither comments nor blank to be the
 * image and cache paths, and the lines after them to be key=value settings.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using log4net;
using Xunit;

namespace VeldeDor.Diskache.Tests
{
    public class DriveConfigTests
    {
        /// <summary>
        /// The comment lines and the blank line must be skipped for ImageFile and CacheFile to come
        /// out as asserted below.
        /// </summary>
        const string Definition = @"; the image
/data/image.bin
; the cache
/fast/cache.bin

; where to mount
mount-target=/mnt/e
cluster-size=4K
write-through=true
";

        [Fact]
        public void ReadTakesPathsDefaultsAndKeys()
        {
            var config = DriveConfig.Read(new StringReader(Definition), "E");

            Assert.Equal("/data/image.bin", config.ImageFile);
            Assert.Equal("/fast/cache.bin", config.CacheFile);
            // No device-name key is given, so the name comes from the drive letter passed to Read:
            // E gives fd_E.
            Assert.Equal("fd_E", config.DeviceName);
            Assert.Equal("/mnt/e", config.MountTarget);
            // 4K reads as 4 × 1024 = 4096.
            Assert.Equal(4096u, config.ClusterSize);
            Assert.True(config.WriteThrough);
            // Keys missing from the text keep their defaults: no cache rebuild, and no cap on
            // direct access (ulong.MaxValue).
            Assert.False(config.RebuildCache);
            Assert.Equal(ulong.MaxValue, config.DirectAccessCap);

            // With only the two paths, the mount target falls back to the letter followed by a
            // colon.
            Assert.Equal("E:", DriveConfig.Read(new StringReader("a\nb\n"), "E").MountTarget);
        }

        [Fact]
        public void WriteThenReadGivesTheSameValues()
        {
            var config = new DriveConfig {
                ImageFile = "sub:1M:dev:/dev/sdb", CacheFile = "/fast/cache.bin", MountTarget = "Q:",
                DeviceName = "quick", WriteThrough = true, RebuildCache = true,
            };
            // Two rounds: an unlimited cap with 512K clusters, then a 3 GiB cap with 300-byte
            // clusters. Since 300 is not a multiple of 1024, sizes both with and without a suffix
            // must survive the round trip.
            foreach (var (cap, cluster) in new[] { (ulong.MaxValue, 512u << 10), (3UL << 30, 300u) }) {
                config.DirectAccessCap = cap;
                config.ClusterSize = cluster;
                var text = new StringWriter();
                config.Write(text);

                // This reads with the letter Z, so the mount target and the device name must come
                // from the written keys and not from the letter.
                var read = DriveConfig.Read(new StringReader(text.ToString()), "Z");

                Assert.Equal(config.ImageFile, read.ImageFile);
                Assert.Equal(config.CacheFile, read.CacheFile);
                Assert.Equal(config.MountTarget, read.MountTarget);
                Assert.Equal(config.DeviceName, read.DeviceName);
                Assert.Equal(cap, read.DirectAccessCap);
                Assert.Equal(cluster, read.ClusterSize);
                Assert.True(read.WriteThrough);
                Assert.True(read.RebuildCache);
            }
        }

        [Theory]
        [InlineData("colour=blue")]
        [InlineData("write-through=yes")]
        [InlineData("no equals sign")]
        [InlineData("cluster-size=big")]
        public void MalformedLinesThrowFormatException(string line)
        {
            // Each case puts two valid paths before the bad line, so only that line can raise the
            // error: an unknown key, a non-boolean value, a line with no equals sign, or a size
            // that is not a number.
            Assert.Throws<FormatException>(() => DriveConfig.Read(new StringReader("a\nb\n" + line), "E"));
        }

        [Fact]
        public void ValidateCollectsErrors()
        {
            var config = new DriveConfig { ImageFile = "i", CacheFile = "c", MountTarget = "E:", ClusterSize = 4096 };
            // With no sizes, only the fields are checked; 3 and 8 whole clusters of 4096 bytes
            // pass.
            config.Validate();
            config.Validate(cacheSize: 4096 * 3, storageSize: 4096 * 8);

            // Both sizes 512 bytes past a cluster boundary give two errors, which are wrapped in
            // an AggregateException whose first inner exception is an ArgumentException.
            Assert.IsType<ArgumentException>(
                Assert.Throws<AggregateException>(() => config.Validate(4096 * 3 + 512, 4096 * 8 + 512)).InnerExceptions[0]);
            // A single error is thrown on its own, not wrapped.
            Assert.Throws<ArgumentException>(() => config.Validate(4096 * 3 + 512, 4096 * 8));

            config.ImageFile = null;
            // A lone missing field throws ArgumentNullException naming the property.
            Assert.Equal("ImageFile", Assert.Throws<ArgumentNullException>(() => config.Validate()).ParamName);
            config.ClusterSize = 255;
            // A bad cluster size together with the missing image makes two errors, so they come
            // wrapped again.
            Assert.Equal(2, Assert.Throws<AggregateException>(() => config.Validate()).InnerExceptions.Count);
        }

        [Fact]
        public async Task LoadConfigsKeepsGoodFilesAndDropsMalformedOnes()
        {
            using (var folder = new TempFolder()) {
                // Only G.fd should load: H.fd has an unknown key, and I.txt has a different
                // extension.
                File.WriteAllText(Path.Combine(folder.Path, "G.fd"), Definition);
                File.WriteAllText(Path.Combine(folder.Path, "H.fd"), "a\nb\ncolour=blue\n");
                File.WriteAllText(Path.Combine(folder.Path, "I.txt"), Definition);

                var configs = await DriveConfig.LoadConfigs(LogManager.GetLogger(typeof(DriveConfigTests)), folder.Path);

                Assert.Equal("fd_G", Assert.Single(configs).DeviceName);
            }
        }

        [Fact]
        public async Task SaveWritesOnceAndNeverOverwrites()
        {
            using (var folder = new TempFolder()) {
                var config = new DriveConfig { ImageFile = "i", CacheFile = "c", MountTarget = "K:" };
                // Save returns the path it wrote. A second Save to that path must throw instead of
                // overwriting the file.
                var file = config.Save(Path.Combine(folder.Path, "K.fd"));

                Assert.Equal("K:", (await DriveConfig.LoadConfig(LogManager.GetLogger(typeof(DriveConfigTests)), file)).MountTarget);
                Assert.Throws<IOException>(() => config.Save(file));
            }
        }
    }
}
