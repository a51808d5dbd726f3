/*
 * Tests DriveService and CachedDisk against real image and cache files in a per-test temporary
 * folder. Config builds each drive's DriveConfig in that folder, Drives reads the service's
 * private drive table by reflection, and ReadHeld reads files that a prepared disk keeps locked.
 * The tests cover the command line, loading saved drive definitions at Start, creating and
 * removing drives, each way a CachedDisk can stop, how settings move between a disk and its
 * config, and refusing a mount folder that already holds files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using VeldeDor.Diskache.Service;
using Xunit;

namespace VeldeDor.Diskache.Tests
{
    /// <summary>
    /// The service loads its drives from the product's AppData and opens its pipe at a fixed
    /// address, so these tests run one at a time with the other AppData tests.
    /// </summary>
    [Collection("AppData")]
    public sealed class ServiceTests : IDisposable
    {
        /// <summary>
        /// Cluster size in bytes for every drive here: images are 32 clusters (131072 bytes) and
        /// caches 8 (32768 bytes).
        /// </summary>
        const int Cluster = 4096;
        readonly TempFolder folder = new TempFolder();

        public void Dispose() => this.folder.Dispose();

        /// <summary>
        /// Each call creates fresh zero-filled image and cache files named after name, so a test
        /// that builds several drives needs distinct names to keep their files apart.
        /// </summary>
        DriveConfig Config(string name) => new DriveConfig {
            ImageFile = this.folder.File(name + ".image", 32 * Cluster),
            CacheFile = this.folder.File(name + ".cache", 8 * Cluster),
            MountTarget = Path.Combine(this.folder.Path, name + ".mnt"),
            DeviceName = "fd_" + name,
            ClusterSize = Cluster,
        };

        /// <summary>
        /// The service's drives, which it serves only through its pipes.
        /// </summary>
        static ICollection<CachedDisk> Drives(DriveService service) =>
            ((ConcurrentDictionary<Guid, CachedDisk>)typeof(DriveService)
                .GetField("drives", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Values;

        /// <summary>
        /// Reads a file through another process, since a prepared drive holds its files
        /// exclusively.
        /// </summary>
        static byte[] ReadHeld(string path)
        {
            // The path is quoted so that spaces in the temporary path reach cat as one argument,
            // and output is redirected so it can be captured as raw bytes.
            var start = new ProcessStartInfo("cat", "\"" + path + "\"") { RedirectStandardOutput = true, UseShellExecute = false };
            using (var cat = Process.Start(start))
            using (var content = new MemoryStream()) {
                // The output is copied before WaitForExit so cat cannot block on a full pipe while
                // the test waits for it to exit.
                cat.StandardOutput.BaseStream.CopyTo(content);
                cat.WaitForExit();
                return content.ToArray();
            }
        }

        [Fact]
        public void UnknownArgumentIsRefused()
        {
            var error = new StringWriter();
            var standardError = Console.Error;
            Console.SetError(error);
            try {
                // Main runs by reflection through the assembly's entry point, so its int exit code
                // comes back boxed and is compared as an object.
                Assert.Equal(1, typeof(DriveService).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-bogus" } }));
            } finally {
                // Standard error is restored in finally, so an entry point that throws does not
                // leave later tests writing into this StringWriter.
                Console.SetError(standardError);
            }
            // Lines are trimmed before matching, so a trailing carriage return from a Windows
            // newline does not spoil the comparison.
            Assert.Contains("unknown command: -bogus", error.ToString().Split('\n').Select(line => line.Trim()));
        }

        /// <remarks>
        /// Run on the thread pool: the service's async void methods wait on the licence, and under
        /// the test's synchronization context the test would wait for them.
        /// </remarks>
        [Fact]
        public Task StartPreparesDefinedDrivesAndMountsNoneWithoutLicence() => Task.Run(() =>
        {
            // Drive definitions are .fd files in the Drives folder under AppData; CreateDirectory
            // returns the folder if it already exists.
            var drives = Directory.CreateDirectory(Path.Combine(Product.AppData, "Drives")).FullName;
            var good = Path.Combine(drives, "T.fd");
            var malformed = Path.Combine(drives, "U.fd");
            new DriveConfig { ImageFile = "a", CacheFile = "b", MountTarget = "U:" }.Save(malformed);
            // Appending an unknown key makes U.fd malformed, so Start must skip it and load only
            // T.fd.
            File.AppendAllText(malformed, "colour=blue\n");
            var config = this.Config("t");
            config.Save(good);
            var service = new DriveService();
            try {
                service.Start();

                // A single drive in the private table shows that the malformed definition was
                // dropped instead of failing Start.
                var drive = Assert.Single(Drives(service));
                Assert.Equal(drive.ID, Assert.Single(service.GetDrives()));
                Assert.Equal(config.CacheFile, drive.Config.CacheFile);
                // Ready but not running: Start prepares the drive, and without a licence it mounts
                // nothing.
                Assert.True(drive.IsReady);
                Assert.False(drive.IsRunning);
                // The prepared drive holds its cache file open, so reading it in this process
                // fails and ReadHeld is needed below.
                Assert.Throws<IOException>(() => File.ReadAllBytes(config.CacheFile));
                // Reads the 8-byte value after the one-byte flag of the 64-byte header entry at
                // index 8 (offset 8 * 64 + 1), the layout VirtualDiskTests writes by hand. Finding
                // it there shows the cache header was written while the drive was prepared.
                Assert.Equal(-8, BitConverter.ToInt64(ReadHeld(config.CacheFile), 8 * 64 + 1));
            } finally {
                service.Stop();
                File.Delete(good);
                File.Delete(malformed);
            }
            // Stop clears the service's drive table as well as stopping the drives.
            Assert.Empty(service.GetDrives());
        });

        [Fact]
        public Task DrivesAreCreatedListedAndRemoved() => Task.Run(() =>
        {
            var service = new DriveService();
            // CreateDrive returns the new drive's ID; GetDrives gives no set order, so both sides
            // are sorted below.
            var id = service.CreateDrive(this.Config("c"));
            var running = service.CreateDrive(this.Config("r"));
            Assert.Equal(new[] { id, running }.OrderBy(x => x), service.GetDrives().OrderBy(x => x));

            service.RemoveDrive(id);
            Assert.Equal(running, Assert.Single(service.GetDrives()));
            // Removing a drive twice, an unknown ID or null all raise KeyNotFoundException, while
            // a null config for CreateDrive raises ArgumentNullException.
            Assert.Throws<KeyNotFoundException>(() => service.RemoveDrive(id));
            Assert.Throws<KeyNotFoundException>(() => service.RemoveDrive("not a drive"));
            Assert.Throws<KeyNotFoundException>(() => service.RemoveDrive(null));
            Assert.Throws<ArgumentNullException>(() => service.CreateDrive(null));

            // Only the drive created as running is left; it is started directly because the
            // service offers no start call.
            var drive = Assert.Single(Drives(service));
            drive.Start();
            // A running drive cannot be removed, and the failed removal leaves it listed.
            Assert.Throws<InvalidOperationException>(() => service.RemoveDrive(running));
            Assert.Equal(running, Assert.Single(service.GetDrives()));

            // Stop stops the running drive before it empties the table.
            service.Stop();
            Assert.False(drive.IsRunning);
            Assert.Empty(service.GetDrives());
        });

        [Fact]
        public void CachedDiskStartsAndStopsEveryWay()
        {
            using (var disk = new CachedDisk(this.Config("s"), "test-" + Guid.NewGuid())) {
                // Each stop call on a disk that has never started throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => disk.SafeStop());
                Assert.Throws<InvalidOperationException>(() => disk.ForceStop());
                Assert.Throws<InvalidOperationException>(() => disk.Terminate());

                // Each pass starts the same disk again and ends it a different way, so the loop
                // also proves that a disk can restart after each kind of stop.
                foreach (Action<CachedDisk> stop in new Action<CachedDisk>[] { d => d.SafeStop(), d => d.ForceStop(), d => d.Terminate() }) {
                    disk.Start();
                    Assert.True(disk.IsRunning);
                    // StorageSize is the image length: 32 clusters of 4096 bytes, 131072.
                    Assert.Equal(32UL * Cluster, disk.StorageSize);
                    Assert.Throws<InvalidOperationException>(() => disk.Start());

                    stop(disk);
                    Assert.False(disk.IsRunning);
                    // Whichever stop was used, it clears IsReady as well.
                    Assert.False(disk.IsReady);
                }
            }
        }

        [Fact]
        public void StoppedDiskKeepsSettingsInItsConfig()
        {
            var config = this.Config("w");
            using (var disk = new CachedDisk(config, "test-" + Guid.NewGuid())) {
                // Settings made while the disk is stopped go straight into the DriveConfig passed
                // to the constructor.
                disk.WriteThrough = WriteThroughState.Enabled;
                disk.DirectAccessCap = 4 * Cluster;
                Assert.True(config.WriteThrough);
                Assert.Equal(4UL * Cluster, config.DirectAccessCap);
                // Flushing is a state the disk reports; it cannot be requested.
                Assert.Throws<InvalidOperationException>(() => disk.WriteThrough = WriteThroughState.Flushing);
                Assert.Equal(0UL, disk.DirtyBytes);
                // No requests have been served, so the miss rate is NaN rather than zero.
                Assert.True(double.IsNaN(disk.ReadMissRate));

                disk.Start();
                // On Start the disk takes its settings from the config.
                Assert.Equal(WriteThroughState.Enabled, disk.WriteThrough);
                Assert.Equal(4UL * Cluster, disk.DirectAccessCap);
                disk.DirectAccessCap = 8 * Cluster;
                disk.SafeStop();
                // A cap changed while the disk runs is not written back on SafeStop: the config
                // keeps 4 clusters, not 8.
                Assert.Equal(4UL * Cluster, config.DirectAccessCap);
            }
        }

        [Fact]
        public void MountFolderWithFilesIsRefused()
        {
            var config = this.Config("m");
            Directory.CreateDirectory(config.MountTarget);
            File.WriteAllText(Path.Combine(config.MountTarget, "file"), "in the way");
            // Not disposed: under Mono, closing a pipe host that opened only just before at times
            // waits out WCF's one-minute close timeout.
            var disk = new CachedDisk(config, "test-" + Guid.NewGuid());
            // The mount folder already holds a file, so Start fails with ArgumentException and
            // leaves its reason in LastError.
            Assert.Throws<ArgumentException>(() => disk.Start());
            Assert.Equal("Mount target is not empty", disk.LastError);
            Assert.False(disk.IsReady);
        }
    }
}
