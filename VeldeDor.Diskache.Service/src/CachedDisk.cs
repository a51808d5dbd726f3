/*
 * Runs one cached virtual disk and exposes it over a named pipe as an ICachedDisk service. Prepare
 * builds a CachedDiskDevioProvider from the DriveConfig, and Start wraps it in a DevioShmService
 * that mounts it through ImDisk. SafeStop, ForceStop and Terminate take the device down in
 * different ways, and each then calls Stopped to clear both references. Every lifecycle step and
 * most property reads hold the same monitor lock. Settings go to the live provider while running
 * and to the config otherwise, and statistics fall back to defaults while stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using VeldeDor.Diskache.VirtualDisk;
using LTR.IO.ImDisk;
using LTR.IO.ImDisk.Devio.Server.Providers;
using LTR.IO.ImDisk.Devio.Server.Services;
using log4net;

namespace VeldeDor.Diskache.Service {    
    /// <summary>
    /// Single instance mode is what lets the constructor hand this existing object to ServiceHost,
    /// so every pipe client talks to the same disk state.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        IncludeExceptionDetailInFaults = true)]
    class CachedDisk: ICachedDisk, IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(typeof(DriveService));

        /// <summary>
        /// Non-null means the disk is ready (IsReady); set by Prepare and cleared by Stopped.
        /// </summary>
        CachedDiskDevioProvider provider;
        /// <summary>
        /// Non-null means the disk is running (IsRunning); set only once Start has mounted it.
        /// </summary>
        DevioShmService devioService;
        /// <summary>
        /// Holds the latest message from a failed Prepare or Start, or from a provider read or
        /// write error event.
        /// </summary>
        string lastError;
        readonly object monitor = new object();
        ServiceHost pipeService;
        readonly DriveConfig config;

        public CachedDisk(DriveConfig config, string serviceName)
        {
            if(config == null)
                throw new ArgumentNullException("config");
            this.config = config;

            if(serviceName == null)
                throw new ArgumentNullException("serviceName");
            this.ID = serviceName;

            // The endpoint address is relative to the shared disks URI, so each disk is reached
            // under its own serviceName. The host opens here, so the object is reachable as soon
            // as it is constructed, until Dispose.
            this.pipeService = new ServiceHost(this, new Uri(DiskacheService.DisksEndpointUriString));
            pipeService.AddServiceEndpoint(typeof(ICachedDisk),
                new NetNamedPipeBinding(), serviceName);
            pipeService.Open();
        }

        /// <summary>
        /// While running this reads and writes the live provider. While stopped it goes to config,
        /// which only keeps a bool, so Flushing cannot be stored there.
        /// </summary>
        public WriteThroughState WriteThrough {
            get {
                // A prepared but not yet started disk still reports the config value, not the
                // provider's.
                lock(this.monitor)
                    return this.IsRunning
                               ? this.provider.WriteThrough
                               : (this.config.WriteThrough ? WriteThroughState.Enabled : WriteThroughState.Disabled);
            }
            set {
                lock(this.monitor) {
                    if(this.IsRunning)
                        this.provider.WriteThrough = value;
                    else {
                        switch(value) {
                            case WriteThroughState.Enabled:
                                this.config.WriteThrough = true;
                                break;
                            case WriteThroughState.Disabled:
                                this.config.WriteThrough = false;
                                break;
                            case WriteThroughState.Flushing: throw new InvalidOperationException();
                            // Any value outside the three known states is rejected by name.
                            default: throw new NotImplementedException(value.ToString());
                        }
                    }
                }
            }
        }

        public ulong DirectAccessCap {
            get {
                lock(this.monitor)
                    return this.IsRunning ? this.provider.DirectAccessCap : this.config.DirectAccessCap;
            }
            set {
                lock(this.monitor) {
                    if(this.IsRunning)
                        this.provider.DirectAccessCap = value;
                    else
                        this.config.DirectAccessCap = value;
                }
            }
        }

        public string ID {
            get; private set;
        }

        public int MaxReadRequest {
            get { return OnProvider(() => provider.MaxReadRequest); }
        }

        public int MaxWriteRequest {
            get { return OnProvider(() => provider.MaxWriteRequest); }
        }

        public ulong TotalBytesRead {
            get { return OnProvider(() => provider.TotalBytesRead); }
        }

        public ulong TotalBytesWritten {
            get { return OnProvider(() => provider.TotalBytesWritten); }
        }

        public ulong DirectBytes {
            get { return OnProvider(() => provider.DirectBytes); }
        }

        public double ReadMissRate {
            // This is a percentage: for example, 5 misses out of 20 requests gives 25.0. With zero
            // requests, floating division gives NaN, or Infinity if misses are nonzero. While
            // stopped it returns NaN.
            get { return OnProvider(() => provider.ReadMissCount * 100.0 / provider.ReadRequestCount, double.NaN); }
        }

        public double WriteMissRate {
            get { return OnProvider(() => provider.WriteMissCount * 100.0 / provider.WriteRequestCount, double.NaN); }
        }

        /// <summary>
        /// Runs func under the monitor only while running; otherwise it returns defaultValue, which
        /// is 0 for the numeric statistics.
        /// </summary>
        T OnProvider<T>(Func<T> func, T defaultValue = default(T)) {
            lock(this.monitor) {
                if(!this.IsRunning)
                    return defaultValue;
                return func();
            }
        }

        public string LastError => lastError;

        public bool IsRunning => this.devioService != null;

        public bool IsReady => this.provider != null;

        public void Prepare()
        {
            lock(this.monitor) {
                // Preparing twice is refused; Stopped must clear the provider first.
                if(this.IsReady)
                    throw new InvalidOperationException();

                try {
                    // A missing mount directory passes. An existing one with any entry is
                    // rejected, so an occupied folder is never mounted over.
                    if(Directory.Exists(this.config.MountTarget))
                        if(new DirectoryInfo(this.config.MountTarget).EnumerateFileSystemInfos().Any())
                            throw new ArgumentException("Mount target is not empty");

                    var provider = new CachedDiskDevioProvider(
                        this.config.ImageFile, this.config.CacheFile,
                        this.config.RebuildCache,
                        clusterSize: this.config.ClusterSize) {
                        DirectAccessCap = this.config.DirectAccessCap,
                        WriteThrough = this.config.WriteThrough
                            ? WriteThroughState.Enabled
                            : WriteThroughState.Disabled
                    };

                    // The debug file must already exist (FileMode.Open). It is held exclusively
                    // and buffered in one cluster, and Stopped closes it. If it cannot be opened,
                    // the provider is disposed, which closes the image and cache.
                    if(!string.IsNullOrEmpty(this.config.DebugFile))
                        try {
                            provider.DebugFile = new FileStream(
                                this.config.DebugFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None,
                                bufferSize: provider.ClusterSize,
                                options: FileOptions.RandomAccess | FileOptions.WriteThrough);
                        }
                        catch {
                            provider.Dispose();
                            throw;
                        }
                    // Handlers are attached before the provider is published. Stopped detaches
                    // them again.
                    provider.OnReadError += this.FastProviderOnError;
                    provider.OnWriteError += this.FastProviderOnError;
                    // Assigned last, so any failure above leaves IsReady false.
                    this.provider = provider;
                }
                catch(Exception exception) {
                    this.lastError = exception.Message;
                    throw;
                }
            }
        }

        public void Start()
        {
            lock(this.monitor) {
                if(this.IsRunning)
                    throw new InvalidOperationException();

                // Start can be called without Prepare. If Prepare fails, it has already recorded
                // lastError before the exception passes through.
                if(!this.IsReady)
                    Prepare();

                try {
                    var service = new DevioShmService(this.config.DeviceName, this.provider);
                    service.StartServiceThreadAndMountImDisk(ImDiskFlags.None, this.config.MountTarget);
                    service.TrySetThreadName(this.config.MountTarget + " IO");
                    // Assigned only after the mount succeeds, so a failed mount leaves the disk
                    // ready but not running, and a later Start reuses the same provider.
                    this.devioService = service;
                }
                catch(Exception exception) {
                    this.lastError = exception.Message;
                    throw;
                }
            }
        }

        /// <summary>
        /// Only records the message; the disk keeps running.
        /// </summary>
        void FastProviderOnError(object sender, ThreadExceptionEventArgs exceptionArgs) {
            this.lastError = exceptionArgs.Exception.Message;
        }

        /// <summary>
        /// ImDiskAPI.APIFlags is static and process-wide. The finally block restores the previous
        /// flags even when the action throws.
        /// </summary>
        static void WithAPIFlags(ImDiskAPIFlags flags, Action action) {
            ImDiskAPIFlags previousFlags = ImDiskAPI.APIFlags;
            try {
                ImDiskAPI.APIFlags = flags;
                action();
            } finally {
                ImDiskAPI.APIFlags = previousFlags;
            }
        }

        /// <summary>
        /// Calls action until it returns. A failure is swallowed unless maxTime milliseconds have
        /// passed, in which case it is rethrown. At least one attempt always runs. For example,
        /// 5000 ms with 100 ms pauses gives roughly 50 attempts. The default pause of 0 retries
        /// with only a yield.
        /// </summary>
        static void Retry(Action action, int maxTime, int attemptPause = 0) {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while(true) {
                try {
                    action();
                    break;
                }
                catch(Exception) {
                    if(stopwatch.ElapsedMilliseconds >= maxTime) 
                        throw;
                }
                Thread.Sleep(attemptPause);
            }
        }

        public void SafeStop()
        {
            lock(this.monitor) {
                if(!this.IsRunning)
                    throw new InvalidOperationException();

                try {
                    // The mount point is removed before the device, each step retried for up to 5
                    // s.
                    Retry(() => ImDiskAPI.RemoveMountPoint(this.config.MountTarget), 5000, 100);
                    Retry(() => ImDiskAPI.RemoveDevice(this.devioService.ImDiskDeviceNumber), 5000, 100);
                }
                catch(Exception exception) {
                    log.Warn("Failed to stop Diskache " + this.Config.MountTarget + " safely", exception);
                    // On failure Stopped is skipped, so the disk still counts as running and
                    // another stop method can be tried.
                    throw;
                }

                this.Stopped();
            }
        }

        void Stopped()
        {
            try {
                // Waits up to 30 s for the IO thread. On a timeout the finally block still clears
                // state, so the disk becomes stopped either way and the TimeoutException reaches
                // the caller.
                if(this.devioService.WaitForServiceThreadExit(new TimeSpan(0,0,30)))
                    return;

                throw new TimeoutException("Drive stopped, but its thread did not respond in time");
            }
            finally {
                if(this.provider != null) {
                    if(this.provider.DebugFile != null) {
                        this.provider.DebugFile.Close();
                        // Closing the debug file and nulling it frees the exclusive handle taken
                        // in Prepare.
                        this.provider.DebugFile = null;
                    }
                    this.provider.OnReadError -= FastProviderOnError;
                    this.provider.OnWriteError -= FastProviderOnError;
                }

                // Clearing both references makes IsReady and IsRunning false, so the next Start
                // prepares a fresh provider from config.
                this.provider = null;
                this.devioService = null;
            }
        }

        public void ForceStop()
        {
            lock(this.monitor) {
                if(!this.IsRunning)
                    throw new InvalidOperationException();

                // Skips the mount point step and removes the device with ForceDismount, retrying
                // for 2 s with no pause.
                Retry(() => WithAPIFlags(ImDiskAPIFlags.ForceDismount, () => ImDiskAPI.RemoveDevice(this.devioService.ImDiskDeviceNumber)), 2000);

                this.Stopped();
            }
        }

        public void Terminate()
        {
            lock(this.monitor) {
                if(!this.IsRunning)
                    throw new InvalidOperationException();

                // The harshest option: ForceRemoveDevice is retried for 2 s, then state is cleared
                // as with the other stops.
                Retry(() => ImDiskAPI.ForceRemoveDevice(this.devioService.ImDiskDeviceNumber), 2000);

                this.Stopped();
            }
        }

        public ulong DirtyBytes => OnProvider(() => provider.DirtyBytes);

        public ulong CacheSize {
            get { 
                // While stopped the size is read through an OfflineCachedDisk built from the
                // config, without taking the monitor.
                if(!IsRunning)
                    return new OfflineCachedDisk(config).CacheSize;

                return (ulong)this.provider.CacheSize;
            }
        }

        public ulong StorageSize {
            get {
                // Same routing as CacheSize, but for the backing store size.
                if(!IsRunning)
                    return new OfflineCachedDisk(config).StorageSize;

                return (ulong)this.provider.StoreSize;
            }
        }

        public DriveConfig Config => config;

        public void Dispose()
        {
            // Only the pipe host is closed, and only once; the drive's running state is untouched.
            if(this.pipeService == null)
                return;
            this.pipeService.Close();
            this.pipeService = null;
        }
    }
}
