/*
 * Checks that an OfflineCachedDisk built from a DriveConfig alone reports sizes taken from the
 * image and cache specs and the config's write-through flag, while it refuses the start and stop
 * calls and the settings.
 */
using System;
using VeldeDor.Diskache.Service;
using Xunit;

namespace VeldeDor.Diskache.Tests
{
    public class OfflineCachedDiskTests
    {
        [Fact]
        public void ReportsTheConfiguredFilesAndRefusesControl()
        {
            var config = new DriveConfig { ImageFile = "mem:64K", CacheFile = "mem:16K", MountTarget = "E:", WriteThrough = true };
            var disk = new OfflineCachedDisk(config);

            Assert.Equal(16UL * 1024, disk.CacheSize);
            Assert.Equal(64UL * 1024, disk.StorageSize);
            Assert.False(disk.IsRunning);
            Assert.Equal(WriteThroughState.Enabled, disk.WriteThrough);
            // WriteThrough is read from the config on each access, so changing the config
            // afterwards changes what the disk reports.
            config.WriteThrough = false;
            Assert.Equal(WriteThroughState.Disabled, disk.WriteThrough);

            Assert.Throws<InvalidOperationException>(() => disk.Start());
            Assert.Throws<InvalidOperationException>(() => disk.SafeStop());
            Assert.Throws<InvalidOperationException>(() => disk.ForceStop());
            Assert.Throws<InvalidOperationException>(() => disk.Terminate());
            Assert.Throws<NotSupportedException>(() => disk.DirectAccessCap = 4096);
            Assert.Throws<NotSupportedException>(() => disk.WriteThrough = WriteThroughState.Enabled);
            // Flushing draws ArgumentException rather than NotSupportedException, so the value is
            // checked before the offline refusal.
            Assert.Throws<ArgumentException>(() => disk.WriteThrough = WriteThroughState.Flushing);
        }
    }
}
