/*
 * Runs CachedDiskDevioProvider over a 64-cluster image filled with a repeating byte pattern and an
 * 8-cluster cache, opening both by path for each test. The tests check data read back, hit and
 * miss counts, dirty and direct byte counts, write-through and its failure, eviction from a full
 * cache, the saved cache header and argument checks. Read and Expected compare what the disk
 * returns with the original image plus the writes a test made, and WaitFor polls for the
 * provider's background write-back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VeldeDor.Diskache.Service;
using VeldeDor.Diskache.VirtualDisk;
using Xunit;

namespace VeldeDor.Diskache.Tests
{
    /// <summary>
    /// The provider over an image of 64 clusters and a cache of 8 (one header cluster and 7 slots),
    /// opened by path as CachedDisk opens it.
    /// </summary>
    public sealed class VirtualDiskTests : IDisposable
    {
        const int Cluster = 4096;
        readonly TempFolder folder = new TempFolder();
        readonly string image;
        readonly string cache;
        /// <summary>
        /// Byte i is i % 251. Because 251 does not divide 4096 or 512, the pattern does not repeat
        /// at cluster or sector boundaries, so data read from the wrong offset shows.
        /// </summary>
        readonly byte[] original = Enumerable.Range(0, 64 * Cluster).Select(i => (byte)(i % 251)).ToArray();

        public VirtualDiskTests()
        {
            // The image is created empty and then written, so its length is exactly 64 clusters.
            this.image = this.folder.File("image.bin");
            File.WriteAllBytes(this.image, this.original);
            // The cache file starts zero-filled at 8 clusters.
            this.cache = this.folder.File("cache.bin", 8 * Cluster);
        }

        public void Dispose() => this.folder.Dispose();

        /// <summary>
        /// With rebuild set, the provider starts the cache afresh instead of loading the header
        /// saved in the file, as the last part of the header test shows.
        /// </summary>
        CachedDiskDevioProvider Open(bool rebuild = false) =>
            new CachedDiskDevioProvider(this.image, this.cache, rebuild, sectorSize: 512, clusterSize: Cluster);

        static byte[] Read(CachedDiskDevioProvider disk, long offset, int count)
        {
            // Reading into a buffer at offset 3 makes the provider honour the buffer offset; the
            // full count must come back.
            var buffer = new byte[count + 3];
            Assert.Equal(count, disk.Read(buffer, 3, count, offset));
            return buffer.Skip(3).ToArray();
        }

        static byte[] Data(int count, byte seed) => Enumerable.Range(0, count).Select(i => (byte)(seed + i * 13)).ToArray();

        byte[] Expected(params (long offset, byte[] data)[] writes)
        {
            // Cloning keeps the shared original intact; later writes in the list overwrite earlier
            // ones where they overlap.
            var expected = (byte[])this.original.Clone();
            foreach (var (offset, data) in writes)
                data.CopyTo(expected, offset);
            return expected;
        }

        static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 50 ms for up to 20 seconds, then asserts once more so that a timeout
            // fails the test.
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void WrittenDataReadsBackAcrossClusters()
        {
            var data = Data(3 * Cluster, 5);
            using (var disk = this.Open()) {
                Assert.Equal(64L * Cluster, disk.Length);
                var buffer = new byte[data.Length + 7];
                data.CopyTo(buffer, 7);
                // The data starts at byte 7 of the buffer and lands at Cluster + 1000, so the
                // three clusters written cover parts of clusters 1 to 4.
                Assert.Equal(data.Length, disk.Write(buffer, 7, data.Length, Cluster + 1000));

                // Reading clusters 1 to 5 checks both the written span and the untouched bytes
                // around it.
                Assert.Equal(this.Expected((Cluster + 1000, data)).Skip(Cluster).Take(5 * Cluster), Read(disk, Cluster, 5 * Cluster));
                Assert.Equal(data.Skip(10).Take(333), Read(disk, Cluster + 1010, 333));
                // TotalBytesWritten counts the bytes requested, 12288, not whole clusters.
                Assert.Equal((ulong)data.Length, disk.TotalBytesWritten);
            }
        }

        [Fact]
        public void MissIsReadFromTheImageAndThenFromTheCache()
        {
            using (var disk = this.Open()) {
                // The first read from cluster 5 misses and loads that cluster into the cache.
                Assert.Equal(this.original.Skip(5 * Cluster + 100).Take(200), Read(disk, 5 * Cluster + 100, 200));
                Assert.Equal(1, disk.ReadMissCount);

                Assert.Equal(this.original.Skip(5 * Cluster).Take(Cluster), Read(disk, 5 * Cluster, Cluster));
                // Reading all of cluster 5 is then a hit: misses stay at 1 while requests reach 2.
                Assert.Equal(1, disk.ReadMissCount);
                Assert.Equal(2, disk.ReadRequestCount);
            }
        }

        [Fact]
        public void WritesStayDirtyUntilWriteThroughDrainsThem()
        {
            var first = Data(100, 1);
            var second = Data(50, 2);
            using (var disk = this.Open()) {
                disk.Write(first, 0, first.Length, 2 * Cluster + 10);
                // Writing 100 bytes dirties a whole cluster, so DirtyBytes is 4096.
                Assert.Equal((ulong)Cluster, disk.DirtyBytes);
                Assert.Equal(WriteThroughState.Disabled, disk.WriteThrough);

                disk.WriteThrough = WriteThroughState.Enabled;
                // Once enabled, write-through reports Flushing until the background write-back has
                // drained the dirty cluster.
                Assert.Equal(WriteThroughState.Flushing, disk.WriteThrough);
                WaitFor(() => disk.WriteThrough == WriteThroughState.Enabled);
                Assert.Equal(0UL, disk.DirtyBytes);

                disk.Write(second, 0, second.Length, 2 * Cluster + 20);
                // With write-through on, a write to the cached cluster 2 goes to the image at once
                // and leaves nothing dirty; the one write miss counted is the first write's.
                Assert.Equal(0UL, disk.DirtyBytes);
                Assert.Equal(1, disk.WriteMissCount);

                // A write to the uncached cluster 5 also leaves nothing dirty.
                disk.Write(second, 0, second.Length, 5 * Cluster);
                Assert.Equal(0UL, disk.DirtyBytes);
            }
            // After dispose the image holds all three writes, with later writes over earlier ones.
            Assert.Equal(this.Expected((2 * Cluster + 10, first), (2 * Cluster + 20, second), (5 * Cluster, second)), File.ReadAllBytes(this.image));

            // An image that refuses writes fails the write-back thread: the disk stops and reports it.
            var image = new FileStream(this.image, FileMode.Open, FileAccess.Read);
            // The cache is opened writable and the image read-only, so only the write-back to the
            // image fails.
            using (var disk = new CachedDiskDevioProvider(image, new FileStream(this.cache, FileMode.Open), sectorSize: 512, clusterSize: Cluster)) {
                Exception error = null;
                // OnWriteError carries the exception thrown on the write-back thread.
                disk.OnWriteError += (sender, e) => error = e.Exception;
                disk.Write(first, 0, first.Length, 0);
                disk.WriteThrough = WriteThroughState.Enabled;
                WaitFor(() => error != null);
                Assert.IsType<NotSupportedException>(error);
                // Once the error has stopped the disk, reads return 0 bytes.
                Assert.Equal(0, disk.Read(new byte[10], 0, 10, 0));
            }
        }

        [Fact]
        public void LargeRequestsOverUncachedClustersGoStraightToTheImage()
        {
            var data = Data(2 * Cluster, 3);
            using (var disk = this.Open()) {
                // Runs of uncached clusters at least two clusters long skip the cache.
                disk.DirectAccessCap = 2 * Cluster;
                // Caches cluster 11 with one miss, so the next read mixes a cached cluster with
                // uncached ones.
                Read(disk, 11 * Cluster, 100);

                // Clusters 9 and 10 are uncached and together meet the cap, so they are read
                // straight from the image: 8192 direct bytes and no new miss. Cluster 11 comes
                // from the cache.
                Assert.Equal(this.original.Skip(9 * Cluster).Take(3 * Cluster), Read(disk, 9 * Cluster, 3 * Cluster));
                Assert.Equal(2UL * Cluster, disk.DirectBytes);
                Assert.Equal(1, disk.ReadMissCount);

                disk.Write(data, 0, data.Length, 20 * Cluster);
                // The two-cluster write over the uncached clusters 20 and 21 also goes direct,
                // adding 8192 direct bytes and dirtying nothing.
                Assert.Equal(4UL * Cluster, disk.DirectBytes);
                Assert.Equal(0UL, disk.DirtyBytes);
            }
            // Direct writes reach the image even though write-through was never enabled.
            Assert.Equal(this.Expected((20 * Cluster, data)), File.ReadAllBytes(this.image));
        }

        [Fact]
        public void FullCacheReusesTheOldestCleanCluster()
        {
            var data = Data(3 * Cluster, 4);
            using (var disk = this.Open()) {
                // Clusters 0 to 2 become dirty and take 3 of the 7 slots, leaving 4 for clean
                // data.
                disk.Write(data, 0, data.Length, 0);
                // Reading 20 clusters through the 4 clean slots cycles them, which leaves clusters
                // 26 to 29 cached.
                for (int cluster = 10; cluster < 30; cluster++)
                    Read(disk, cluster * Cluster, 10);
                var misses = disk.ReadMissCount;

                for (int cluster = 26; cluster < 30; cluster++)
                    Read(disk, cluster * Cluster, 10);
                // Rereading clusters 26 to 29 hits, while cluster 10, evicted long before, misses
                // again.
                Assert.Equal(misses, disk.ReadMissCount);
                Read(disk, 10 * Cluster, 10);
                Assert.Equal(misses + 1, disk.ReadMissCount);

                // Reading the whole image still shows the written data, so the dirty clusters were
                // never reused.
                Assert.Equal(this.Expected((0, data)), Read(disk, 0, this.original.Length));
            }
        }

        [Fact]
        public void CacheHeaderIsSavedLoadedRebuiltAndChecked()
        {
            var data = Data(500, 6);
            using (var disk = this.Open()) {
                // One dirty cluster (3) and six clean ones (4 to 9) fill all 7 slots before
                // dispose.
                disk.Write(data, 0, data.Length, 3 * Cluster);
                for (int cluster = 4; cluster < 10; cluster++)
                    Read(disk, cluster * Cluster, 10);
            }
            using (var disk = this.Open()) {
                // Reopening loads the saved header: the cluster is still dirty, and clusters 3 to
                // 9 read with no misses.
                Assert.Equal((ulong)Cluster, disk.DirtyBytes);
                Assert.Equal(this.Expected((3 * Cluster, data)).Skip(3 * Cluster).Take(7 * Cluster), Read(disk, 3 * Cluster, 7 * Cluster));
                Assert.Equal(0, disk.ReadMissCount);
            }
            // With write-through off, dirty data is not written to the image on dispose.
            Assert.Equal(this.original, File.ReadAllBytes(this.image));

            // A header of 4096 dirty 512K clusters: 2 GiB to write back.
            var bigImage = this.folder.File("big.image", 8194L << 19);
            // A false flag and long.MinValue go at offset 0. Entry n starts at n * 64 with a dirty
            // flag and an 8-byte value: entries 1 to 4096 are dirty and hold their own number, and
            // entry 4097 is clean and holds its number negated.
            var bigCache = this.folder.File("big.cache", 4097L << 19);
            using (var header = new BinaryWriter(File.OpenWrite(bigCache))) {
                header.Write(false);
                header.Write(long.MinValue);
                for (long cluster = 1; cluster <= 4097; cluster++) {
                    // The largest offset, 4097 * 64 = 262208, fits in an int.
                    header.Seek((int)cluster * 64, SeekOrigin.Begin);
                    header.Write(cluster < 4097);
                    header.Write(cluster < 4097 ? cluster : -cluster);
                }
            }
            // Opened with the default sizes; 4096 dirty entries at 512K (2^19) each give 2^31
            // dirty bytes.
            using (var disk = new CachedDiskDevioProvider(bigImage, bigCache))
                Assert.Equal(1UL << 31, disk.DirtyBytes);

            // A cache cut to 6 clusters no longer matches its saved header, so opening it fails.
            using (var cacheFile = new FileStream(this.cache, FileMode.Open))
                cacheFile.SetLength(6 * Cluster);
            Assert.Contains("Corrupted cache header", Assert.Throws<InvalidOperationException>(() => this.Open()).Message);
            using (var disk = this.Open(rebuild: true)) {
                Assert.Equal(0UL, disk.DirtyBytes);
                // After a rebuild the dirty data is gone: cluster 3 reads as the original image
                // and counts as a miss.
                Assert.Equal(this.original.Skip(3 * Cluster).Take(Cluster), Read(disk, 3 * Cluster, Cluster));
                Assert.Equal(1, disk.ReadMissCount);
            }
        }

        [Fact]
        public void DebugFileCatchesReadsThatDifferFromWhatWasWritten()
        {
            var data = Data(300, 7);
            using (var disk = this.Open()) {
                // The debug file is a zero-filled stream as long as the image; the constructor
                // only sets capacity and leaves Length at 0, hence the SetLength.
                disk.DebugFile = new MemoryStream(this.original.Length);
                disk.DebugFile.SetLength(this.original.Length);

                disk.Write(data, 0, data.Length, 40 * Cluster);
                Assert.Equal(data, Read(disk, 40 * Cluster, data.Length));
                // Cluster 41 was never written, so the debug file holds zeros there while the
                // image holds the pattern, whose bytes there are nonzero; the mismatch throws.
                Assert.Throws<InvalidOperationException>(() => Read(disk, 41 * Cluster, 10));
            }
        }

        [Fact]
        public void ArgumentErrors()
        {
            // A sector size of 256 and a cluster size of Cluster + 100 are both refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CachedDiskDevioProvider(this.image, this.cache, sectorSize: 256, clusterSize: Cluster));
            Assert.Throws<ArgumentOutOfRangeException>(() => new CachedDiskDevioProvider(this.image, this.cache, sectorSize: 512, clusterSize: Cluster + 100));
            // Memory streams of 8 clusters each, passed as both image and cache, are refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new CachedDiskDevioProvider(
                new MemoryStream(new byte[8 * Cluster]), new MemoryStream(new byte[8 * Cluster]), sectorSize: 512, clusterSize: Cluster));

            using (var disk = this.Open()) {
                // A cap of Cluster + 512, a whole number of sectors but not of clusters, is
                // refused, and so is a cap of 0.
                Assert.Throws<ArgumentException>(() => disk.DirectAccessCap = Cluster + 512);
                Assert.Throws<ArgumentException>(() => disk.DirectAccessCap = 0);
                Assert.Throws<ArgumentException>(() => disk.WriteThrough = WriteThroughState.Flushing);
            }
            // Adding 512 bytes leaves the cache a whole number of sectors but not of clusters.
            using (var cacheFile = new FileStream(this.cache, FileMode.Open))
                cacheFile.SetLength(8 * Cluster + 512);
            Assert.Contains("non-integer number of clusters", Assert.Throws<ArgumentException>(() => this.Open()).Message);
        }
    }
}
