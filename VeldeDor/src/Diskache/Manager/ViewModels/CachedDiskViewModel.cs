namespace VeldeDor.Diskache.Manager.ViewModels
{
	using System;

	using VeldeDor.Diskache.DiskObjects;
	using VeldeDor.Diskache.Service;

	/// <summary>
	/// A disk as the manager lists it. Its text is read once, when the list is loaded off the UI
	/// thread, since every read of the disk may be a call to the service.
	/// </summary>
	public sealed class CachedDiskViewModel
	{
		readonly string text;

		public CachedDiskViewModel(ICachedDisk disk, LogicalDisk logicalDisk)
		{
			this.Disk = disk ?? throw new ArgumentNullException(nameof(disk));
			// The logical disk is null when Windows shows no drive at the mount target.
			this.text = string.Format("{0} {1} ({2})",
				disk.Config.MountTarget, logicalDisk?.VolumeName, disk.IsRunning ? "running" : "stopped");
		}

		public ICachedDisk Disk { get; }

		public override string ToString() => this.text;
	}
}
