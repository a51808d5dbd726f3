/*
 * Presents a cached disk whose service is not running, answering ICachedDisk from its DriveConfig
 * alone. Sizes are measured from the image and cache streams, and configuration values pass
 * through. Activity counters are zero, and every setter and control method throws.
 */
using VeldeDor.Diskache.Contracts;
using System;

namespace VeldeDor.Diskache.Service
{
    public sealed class OfflineCachedDisk : ICachedDisk
    {
        public OfflineCachedDisk(DriveConfig config) {
            Arg.IsNotNull(config, "config");

            this.Config = config;
        }

        /// <summary>
        /// Calls StreamFactory.GetSize on every read, so each access opens the cache file or device
        /// and throws if it can't be opened. StorageSize does the same for the image.
        /// </summary>
        public ulong CacheSize { get { return (ulong)StreamFactory.GetSize(this.Config.CacheFile); } }

        public DriveConfig Config { get; }

        public ulong DirectAccessCap { 
            get { return this.Config.DirectAccessCap; } 
            set { throw new NotSupportedException(); }
        }

        public ulong DirectBytes { get { return 0; } }

        public ulong DirtyBytes { get { return 0; } }

        public string ID { get { return string.Empty; } }

        public bool IsRunning { get { return false; } }

        public string LastError { get { return null; } }

        public int MaxReadRequest { get { return 0; } }

        public int MaxWriteRequest { get { return 0; } }

        public ulong StorageSize { get { return (ulong)StreamFactory.GetSize(this.Config.ImageFile); } }

        public ulong TotalBytesRead { get { return 0; } }

        public ulong TotalBytesWritten { get { return 0; } }

        public WriteThroughState WriteThrough {
            // Mirrors the WriteThrough setting in the config, as a stopped CachedDisk reports it.
            get { return this.Config.WriteThrough ? WriteThroughState.Enabled : WriteThroughState.Disabled; }
            // Flushing is rejected with ArgumentException, and Enabled or Disabled reach
            // NotSupportedException.
            set {
                if (value == WriteThroughState.Flushing)
                    throw new ArgumentException(string.Format("Can't set to {0} on offline disk", WriteThroughState.Flushing), "WriteThrough");

                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Each control method throws InvalidOperationException, because there is no running
        /// service to act on.
        /// </summary>
        public void ForceStop()
        {
            throw new InvalidOperationException("Must start service first");
        }

        public void SafeStop()
        {
            throw new InvalidOperationException("Must start service first");
        }

        public void Start()
        {
            throw new InvalidOperationException("Must start service first");
        }

        public void Terminate()
        {
            throw new InvalidOperationException("Must start service first");
        }
    }
}
