/*
 * Describes a disk volume built from a WMI volume object. From copies the WMI properties, uses
 * DeviceStream.GetLength when WMI gives no capacity, and treats missing flags as false.
 * CapacityGiB and Occupied derive sizes from Capacity and FreeSpace and return null when a value
 * they need is unknown.
 */
using System;
using System.Management;

namespace VeldeDor.Diskache.DiskObjects
{
    [System.Diagnostics.DebuggerDisplay("{Label} {DriveLetter}")]
    public class Volume
    {
        public const ulong GiB = 0x40000000; // 1 GiB = 1 073 741 824 bytes

        public string Name { get; set; }
        public string FileSystem { get; set; }
        public ulong? Capacity { get; set; }
        public ulong? FreeSpace { get; set; }
        public string DriveLetter { get; set; }
        public string DeviceID { get; set; }
        /// <summary>Windows/NTFS boot volume</summary>
        public bool IsBoot { get; set; }
        /// <summary>Partition with Windows's bootloader, bootmgr</summary>
        public bool IsSystem { get; set; }
        public bool HasPageFile { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Volume Capacity in GiB
        /// </summary>
        public ulong? CapacityGiB
        {
            get
            {
                if (this.Capacity == null)
                    return null;
                var cap = Capacity.Value;
                // Rounds down to whole GiB but never reports 0. For example, 500 000 000 bytes
                // gives 1, and 3.5 GiB (3 758 096 384 bytes) gives 3.
                return (cap < GiB) ? 1 : cap / GiB;
            }
        }
        /// <summary>
        ///  amount of space used by the volume in bytes 
        /// </summary>
        public ulong? Occupied
        {
            get
            {
                var cap = this.Capacity;
                var free = this.FreeSpace;
                // Both values must be known: a capacity of 100 GiB with 40 GiB free gives 60 GiB
                // occupied.
                if (cap!=null && free != null) return cap - free;
                else return null;
            }
        }

        public static Volume From(ManagementObject winVolume)
        {
            var moProps = winVolume.Properties;
            // Trailing backslashes are trimmed, so the ID is stored without them and passed
            // without them to DeviceStream.GetLength below.
            string deviceId = ((string)moProps["DeviceID"].Value).TrimEnd('\\');
            var volume = new Volume {
                DeviceID = deviceId,
                DriveLetter = (string)moProps["DriveLetter"].Value, 
                Name = (string)moProps["Name"].Value,
                FileSystem = (string)moProps["FileSystem"].Value,
            };

            ulong? capacity = moProps.Nullable<ulong>("Capacity");
            // The device length is read only when WMI reports no capacity.
            volume.Capacity = capacity ?? (ulong)DeviceStream.GetLength(deviceId);
            volume.FreeSpace = moProps.Nullable<ulong>("FreeSpace");
            // A null WMI flag counts as false, but the cast throws InvalidCastException if the
            // value is present and is not a bool.
            volume.IsBoot = (bool)(moProps["BootVolume"].Value ?? false);
            volume.Label = (string)moProps["Label"].Value;
            volume.HasPageFile = (bool)(moProps["PageFilePresent"].Value ?? false);
            volume.IsSystem = (bool)(moProps["SystemVolume"].Value ?? false);

            return volume;
        }
    }
}
