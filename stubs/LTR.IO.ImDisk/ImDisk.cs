// Stand-in for the .NET API of the ImDisk virtual disk driver, a Windows kernel driver that is not
// to be had here. It holds only the members Diskache calls. No disk appears in the system: a
// "mounted" device is a thread that holds the provider until the device is removed, then disposes
// the provider and ends, as the real service thread does when its device goes away.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LTR.IO.ImDisk.Devio.Server.Services;

namespace LTR.IO.ImDisk
{
    public enum ImDiskFlags
    {
        None = 0
    }

    [Flags]
    public enum ImDiskAPIFlags
    {
        ForceDismount = 1
    }

    public static class ImDiskAPI
    {
        internal static readonly Dictionary<uint, DevioShmService> Devices = new Dictionary<uint, DevioShmService>();

        public static ImDiskAPIFlags APIFlags { get; set; }

        public static void RemoveMountPoint(string mountPoint)
        {
            lock (Devices) {
                var device = Devices.Values.FirstOrDefault(d => d.MountPoint == mountPoint)
                    ?? throw new InvalidOperationException("No device is mounted at " + mountPoint);
                device.MountPoint = null;
            }
        }

        public static void RemoveDevice(uint deviceNumber)
        {
            DevioShmService device;
            lock (Devices) {
                if (!Devices.TryGetValue(deviceNumber, out device))
                    throw new InvalidOperationException("No device number " + deviceNumber);
                Devices.Remove(deviceNumber);
            }
            device.Removed.Set();
        }

        public static void ForceRemoveDevice(uint deviceNumber) => RemoveDevice(deviceNumber);
    }
}

namespace LTR.IO.ImDisk.Devio.Server.Providers
{
    /// <summary>
    /// What a virtual disk's data comes from: the driver reads and writes it at byte offsets.
    /// </summary>
    public abstract class DevioProviderManagedBase : IDisposable
    {
        public abstract long Length { get; }
        public abstract uint SectorSize { get; }
        public abstract bool CanWrite { get; }

        public abstract int Read(byte[] buffer, int bufferOffset, int count, long fileOffset);
        public abstract int Write(byte[] buffer, int bufferOffset, int count, long fileOffset);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace LTR.IO.ImDisk.Devio.Server.Services
{
    using LTR.IO.ImDisk.Devio.Server.Providers;

    public class DevioShmService
    {
        static int lastDeviceNumber;
        readonly DevioProviderManagedBase provider;
        Thread serviceThread;
        internal readonly ManualResetEventSlim Removed = new ManualResetEventSlim();

        public DevioShmService(string objectName, DevioProviderManagedBase provider)
        {
            if (objectName == null)
                throw new ArgumentNullException(nameof(objectName));
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public uint ImDiskDeviceNumber { get; private set; }

        internal string MountPoint { get; set; }

        public void StartServiceThreadAndMountImDisk(ImDiskFlags flags, string mountPoint)
        {
            if (this.serviceThread != null)
                throw new InvalidOperationException("Service thread is already running");
            this.serviceThread = new Thread(() => {
                this.Removed.Wait();
                this.provider.Dispose();
            }) { IsBackground = true };
            lock (ImDiskAPI.Devices) {
                this.ImDiskDeviceNumber = (uint)Interlocked.Increment(ref lastDeviceNumber);
                this.MountPoint = mountPoint;
                ImDiskAPI.Devices.Add(this.ImDiskDeviceNumber, this);
            }
            this.serviceThread.Start();
        }

        public bool TrySetThreadName(string name)
        {
            if (this.serviceThread == null || this.serviceThread.Name != null)
                return false;
            this.serviceThread.Name = name;
            return true;
        }

        public bool WaitForServiceThreadExit(TimeSpan timeout) => this.serviceThread.Join(timeout);
    }
}
