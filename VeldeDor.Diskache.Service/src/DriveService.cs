/*
 * Hosts cached virtual disks as a Windows service and lets clients list, create and remove them
 * over a named-pipe WCF endpoint. The constructor starts a license lookup in the background;
 * OnStart loads the disk configurations, prepares each disk at once and starts it only once that
 * lookup yields a licensee. The concurrent dictionary of disks, keyed by a fresh GUID, is shared
 * by startup, the management calls, the daily report timer and shutdown. Stopping a disk escalates
 * from a safe stop to a forced stop to termination, and OnStop then disposes every disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using VeldeDor.Diskache.Licensing;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
#pragma warning disable CA1826 // Do not use Enumerable method on indexable collections
#pragma warning disable CA2008 // Do not create tasks without passing a TaskScheduler

namespace VeldeDor.Diskache.Service {
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DriveService : ServiceBase, IDriveService, IWindowsService {
        /// <summary>
        /// Used as both the first due time and the repeat interval of the report timer.
        /// </summary>
        static readonly TimeSpan ReportingPeriod = TimeSpan.FromDays(1);
        static readonly ILog log = LogManager.GetLogger(typeof(DriveService));
        /// <summary>
        /// Bytes per GiB, used to scale cache and storage sizes in the daily perf event.
        /// </summary>
        const ulong gb = 1024UL * 1024UL * 1024UL;
        readonly TelemetryClient telemetry;
        /// <summary>
        /// Each StartDrive awaits this, so no disk starts until the lookup completes with a
        /// non-null licensee.
        /// </summary>
        readonly Task<LicenseeInfo> licenseeTask;
        /// <summary>
        /// Created with no due time, so it stays idle until OnStart arms it; OnStop disarms it
        /// again.
        /// </summary>
        readonly Timer dailyReportTimer;
        /// <summary>
        /// The string form of each key is the disk name returned by GetDrives and CreateDrive and
        /// accepted by RemoveDrive.
        /// </summary>
        readonly ConcurrentDictionary<Guid, CachedDisk> drives = new ConcurrentDictionary<Guid, CachedDisk>();

        readonly CancellationTokenSource licenseeCancellation = new CancellationTokenSource();
        /// <summary>
        /// Stays null if the endpoint failed to open, so StopServiceEndpoint then has nothing to
        /// close.
        /// </summary>
        ServiceHost? pipeService;
        IContainer? components = null;

        /// <summary>
        /// Each call gets a new session id, so the client made in DayPassed reports under its own
        /// session.
        /// </summary>
        TelemetryClient MakeTelemetryClient() {
            return new TelemetryClient() {
                Context = {
                    Session = { Id = Guid.NewGuid().ToString() },
                    Device = { OperatingSystem = Environment.OSVersion.ToString() },
                    User = { UserAgent = nameof(DriveService), Id = Environment.MachineName },
                    Component = { Version = Product.Version.ToString() }
                }
            };
        }

        /// <summary>
        /// telemetry must be assigned before the continuation runs: if the license task has already
        /// completed, its await resumes synchronously and writes to telemetry.Context.
        /// </summary>
        public DriveService() {
            this.InitializeComponent();
            this.licenseeTask = ProductLicense.GetValidLicense(this.licenseeCancellation.Token);
            this.telemetry = this.MakeTelemetryClient();
            this.dailyReportTimer = new Timer(this.DayPassed);
            this.ContinueInitializationAfterLicenseObtained();
        }

        protected override void OnStart(string[] args) {
            // Blocks on loading; a load failure surfaces from OnStart as an AggregateException.
            DriveConfig[] driveConfigs = DriveConfig.LoadConfigs(log).Result;
            if (driveConfigs.Length == 0)
                log.Info("No Diskache disks are defined");

            if (this.licenseeTask == null) {
                log.Error("Not licensed");
                return;
            }

            // StartDrive is async void and returns at its first pending await, so this loop
            // prepares every disk without waiting for the license.
            foreach (DriveConfig driveConfig in driveConfigs)
                this.StartDrive(driveConfig);

            // The endpoint is opened even when no disks are configured, so disks can still be
            // created remotely.
            this.StartServiceEndpoint();

            this.telemetry.TrackEvent(nameof(this.OnStart));
            this.dailyReportTimer.Change(ReportingPeriod, ReportingPeriod);
        }

        private void StartServiceEndpoint() {
            try {
                // The service object itself is passed as the singleton instance, which is why the
                // class is marked InstanceContextMode.Single.
                this.pipeService = new ServiceHost(this, new Uri(DiskacheService.BaseEndpointUriString));
                this.pipeService.AddServiceEndpoint(typeof(IDriveService), new NetNamedPipeBinding(), "IDriveService");
                this.pipeService.Open();

            } catch (Exception ex) {
                // The service keeps running without a management channel.
                log.Error("Can't open management channel", ex);
                this.pipeService = null;
            }
        }
        
        /// <summary>
        /// Attaches the licensee name to every later event from the shared client. License failures
        /// are swallowed, so completion is logged either way.
        /// </summary>
        async void ContinueInitializationAfterLicenseObtained() {
            LicenseeInfo? licenseeInfo = null;
            try {
                licenseeInfo = await this.licenseeTask;
            } catch (LicenseeException) {
            } catch (AggregateException) {
            }
            log.Info("License task completed");
            if(licenseeInfo is { })
                telemetry.Context.Properties["Licensee"] = licenseeInfo.Licensee;
        }

        protected override void OnShutdown() {
            log.Info("Shutting down Diskache");
            try {
                // finally makes sure base shutdown runs even if stopping throws.
                this.OnStop();
            } finally {
                base.OnShutdown();
            }
        }

        /// <summary>
        /// Order: cancel the license lookup, stop the report timer, close the endpoint, stop
        /// running disks, flush telemetry, dispose all disks. The final sleep pads the disposal
        /// phase to two seconds: if disposal takes 500 ms it sleeps 1500 ms, and if it takes 3000
        /// ms, Math.Max clamps the wait to 0.
        /// </summary>
        protected override void OnStop() {
            // Mirrors OnStart, which starts nothing when there is no license task.
            if (this.licenseeTask is null)
                return;

            if (this.licenseeTask.Status == TaskStatus.Running)
                this.licenseeCancellation.Cancel();

            this.dailyReportTimer.Change(Timeout.Infinite, Timeout.Infinite);
            this.StopServiceEndpoint();
            foreach (var drive in this.drives.Values.Where(d => d.IsRunning))
                this.StopDrive(drive);
            this.telemetry.Flush();

            // Times only the disposal phase, not the stopping of disks.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            foreach (var drive in this.drives.Values)
                drive.Dispose();
            this.drives.Clear();

            Thread.Sleep((int)Math.Max(0, 2 * 1000 - stopwatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// Returns true whenever an endpoint existed, even if closing it failed; OnStop ignores the
        /// result.
        /// </summary>
        private bool StopServiceEndpoint() {
            if (this.pipeService is null) return false;
            try {
                this.pipeService.Close();
                return true;
            } catch (Exception ex) {
                log.Error("Can't close management channel", ex);
                return true;
            }
        }

        /// <summary>
        /// The disk is registered before it is prepared, so OnStop disposes it even if a later step
        /// fails. When the license is null, fails or is cancelled, the disk stays registered but is
        /// never started. Other exceptions are caught, tracked and logged here because nothing
        /// awaits this method.
        /// </summary>
        async void StartDrive(DriveConfig driveConfig) {
            try {
                Guid id = Guid.NewGuid();
                var drive = new CachedDisk(driveConfig, Convert.ToString(id, CultureInfo.InvariantCulture));
                if (!this.drives.TryAdd(id, drive))
                    throw new InvalidOperationException($"Disk with ID {id} already exists");

                drive.Prepare();

                try {
                    if (await this.licenseeTask is null)
                        return;
                } catch (LicenseeException) {
                    return;
                } catch (AggregateException) {
                    return;
                } catch (OperationCanceledException) {
                    return;
                }
                drive.Start();
                this.telemetry.TrackEvent(nameof(this.StartDrive));
                log.Info("Started Diskache " + driveConfig.MountTarget + " with ID " + id);
            } catch (Exception ex) {
                this.telemetry.TrackException(new ExceptionTelemetry(ex) {
                    HandledAt = ExceptionHandledAt.Platform, 
                    Context = { Operation = { Name = nameof(this.StartDrive) } }
                });
                log.Error("Failed to start Diskache " + driveConfig.MountTarget, ex);
            }
        }

        /// <summary>
        /// Escalates from safe stop to forced stop to termination, each level passing any failure
        /// other than a timeout to the next. A timeout at any level comes back here, is recorded as
        /// "Timeout" and ends the escalation.
        /// </summary>
        void StopDrive(CachedDisk drive) {
            log.Info("Attempting to stop Diskache " + drive.Config.MountTarget);

            // A disk that is ready but not running has nothing to stop.
            if(drive.IsReady && !drive.IsRunning)
                return;

            try {
                this.StopImDevice(drive);
            } catch (System.TimeoutException timeout) {
                this.telemetry.TrackEvent(nameof(this.StopDrive), new Dictionary<string, string>{
                    ["StopKind"] = "Timeout"
                });
                log.Error("Timeout while stopping drive " + drive.Config.MountTarget, timeout);
            }
        }

        void StopImDevice(CachedDisk drive) {
            try {
                drive.SafeStop();
                this.telemetry.TrackEvent(nameof(this.StopDrive), new Dictionary<string, string>{
                    ["StopKind"] = "Safe"
                });
                log.Info("Diskache " + drive.Config.MountTarget + " stopped safely");
            } catch (System.TimeoutException) {
                // Rethrown so the general catch below does not escalate on a timeout.
                throw;
            } catch (Exception) {
                this.ForceStopImDevice(drive);
            }
        }

        void ForceStopImDevice(CachedDisk drive) {
            try {
                drive.ForceStop();
                this.telemetry.TrackEvent(nameof(this.StopDrive), new Dictionary<string, string>{
                    ["StopKind"] = "Force"
                });
                log.Info("Diskache " + drive.Config.MountTarget + " stopped after forcibly closing all handles");
            } catch (System.TimeoutException) {
                throw;
            } catch (Exception ex) {
                log.Warn("Failed to close handles on Diskache " + drive.Config.MountTarget, ex);
                this.TerminateImDevice(drive);
            }
        }

        void TerminateImDevice(CachedDisk drive) {
            try {
                drive.Terminate();
                this.telemetry.TrackEvent(nameof(this.StopDrive), new Dictionary<string, string>{
                    ["StopKind"] = "Terminate"
                });
                log.Info("Diskache " + drive.Config.MountTarget + " terminated");
            } catch (System.TimeoutException) {
                throw;
            } catch (Exception ex) {
                // Last level: failure is only logged, and the disk is still disposed later by
                // OnStop.
                log.Error("Failed to terminate Diskache " + drive.Config.MountTarget, ex);
            }
        }

        public string[] GetDrives() {
            // Locking the dictionary keeps this call in step with CreateDrive and RemoveDrive.
            lock (this.drives) {
                return this.drives.Keys.Select(g => Convert.ToString(g, CultureInfo.InvariantCulture)).ToArray();
            }
        }

        /// <summary>
        /// Registers a disk without preparing or starting it and returns its GUID in the default
        /// format.
        /// </summary>
        public string CreateDrive(DriveConfig driveConfig) {
            lock (this.drives) {
                if (driveConfig is null)
                    throw new ArgumentNullException(nameof(driveConfig));

                var id = Guid.NewGuid();
                var drive = new CachedDisk(driveConfig, id.ToString(null, CultureInfo.InvariantCulture));

                if (!this.drives.TryAdd(id, drive))
                    throw new InvalidOperationException($"Disk with ID {id} already exists");

                return id.ToString();
            }
        }
        
        public void RemoveDrive(string driveName) {
            lock (this.drives) {
                if (!Guid.TryParse(driveName, out Guid driveId))
                    throw new KeyNotFoundException(); // this handles null check in GUID converter

                // A null or malformed name has already failed to parse above; an unknown id fails
                // here.
                if (!this.drives.TryRemove(driveId, out CachedDisk? drive))
                    throw new KeyNotFoundException();

                if (drive.IsRunning) {
                    // A running disk is put back under its old key and reported as an error
                    // instead of being disposed.
                    this.drives[driveId] = drive;
                    throw new InvalidOperationException();
                }
                drive.Dispose();
            }
        }

        /// <summary>
        /// The "24h" count goes through a fresh client, while per-disk perf events go through the
        /// shared one. running is a lazy query, run again for Count, for the loop and for the log
        /// line. CacheRatio is a percentage: an 8 GiB cache on 64 GiB storage gives 8 * 100 / 64 =
        /// 12.5.
        /// </summary>
        private void DayPassed(object? state) {
            var telemetry = this.MakeTelemetryClient();
            IEnumerable<KeyValuePair<Guid, CachedDisk>>? running = this.drives.Where(drive => drive.Value.IsRunning);
            telemetry.TrackEvent("24h", null, new Dictionary<string, double> {
                ["Running"] = running.Count(),
            });
            foreach (var drive in running)
                this.telemetry.TrackEvent("perf", new Dictionary<string, string> {
                    ["MountTarget"] = drive.Value.Config.MountTarget,
                }, new Dictionary<string, double> {
                    ["ReadMissRate"] = drive.Value.ReadMissRate,
                    ["WriteMissRate"] = drive.Value.WriteMissRate,
                    ["CacheSize"] = drive.Value.CacheSize / gb,
                    ["StorageSize"] = drive.Value.StorageSize / gb,
                    ["CacheRatio"] = drive.Value.CacheSize * 100d / drive.Value.StorageSize,
                });

            log.Info($"24h: {drives.Count(drive => drive.Value.IsRunning).ToString(CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// Starts the service directly with no arguments.
        /// </summary>
        public void Start()
            => this.OnStart(new string[0]);

        /// <summary>
        /// Hides ServiceBase.Stop and runs OnStop directly.
        /// </summary>
        public new void Stop()
            => this.OnStop();

        protected override void Dispose(bool disposing) {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoLog false stops ServiceBase from writing its own start and stop entries to the event
        /// log. CanShutdown true makes system shutdown reach OnShutdown.
        /// </summary>
        private void InitializeComponent() {
            // 
            // DriveService
            // 
            this.AutoLog = false;
            this.CanShutdown = true;
            this.ServiceName = "Diskache";
        }
    }
}
