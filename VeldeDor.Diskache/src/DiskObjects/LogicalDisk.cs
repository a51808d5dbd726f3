/*
 * Builds a logical drive record from a WMI management object. It copies the DeviceID and
 * VolumeName strings, and FreeSpace becomes null when WMI reports no value.
 */
using System;
using System.Management;

namespace VeldeDor.Diskache.DiskObjects {
    /// <summary>
    /// Represents a Drive from Disk.Partition mapping
    /// </summary>
    public sealed class LogicalDisk {
        public string DeviceID { get; set; }
        public string VolumeName { get; set; }
        public ulong? FreeSpace { get; set; }

        public static LogicalDisk From(ManagementObject managementObject) {
            var props = managementObject.Properties;
            return new LogicalDisk {
                DeviceID = (string)props["DeviceID"].Value,
                VolumeName = (string)props["VolumeName"].Value,
                FreeSpace = props.Nullable<UInt64>("FreeSpace")
            };
        }
    }
}
