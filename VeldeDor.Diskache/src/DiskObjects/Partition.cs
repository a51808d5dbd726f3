using System;
using System.Management;

namespace VeldeDor.Diskache.DiskObjects {
    /// <summary>
    /// Contains information about partition on hard disk.
    /// </summary>
    public sealed class Partition {
        /// <summary>
        /// The block size (in bytes) used for the formatted file system. An integer value equal to zero indicates that the file system has not had a block size defined and that the querying application must use default values to access the file system.
        /// </summary>
        /// <remarks>
        /// If the file system has a variable block size, then the maximum block size is used.
        /// </remarks>
        public UInt64? BlockSize { get; set; }
        
        /// <summary>
        /// Short description of the object—a one-line string.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Identifier for the disk partition.
        /// </summary>
        public string DeviceID { get; set; }

        /// <summary>
        /// Label by which the object is known.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        public UInt64? Size { get; set; }
        
        /// <summary>
        /// Identifies the type of partition.
        /// </summary>
        /// <example>"Installable File System"</example>
        public string Type { get; set; }

        public UInt32 DiskIndex { get; set; }
        public UInt32 Index { get; set; }
        /// <summary>
        /// DiskIndex and Index are unboxed without a null check, and they must be UInt32 in the WMI
        /// data. BlockSize and Size may be missing and become null.
        /// </summary>
        public static Partition From(ManagementObject winPartition) {
            var props = winPartition.Properties;
            return new Partition {
                BlockSize = props.Nullable<UInt64>("BlockSize"),
                Caption = props.Get<string>("Caption"),
                DeviceID = props.Get<string>("DeviceID"),
                Name = props.Get<string>("Name"),
                Size = props.Nullable<UInt64>("Size"),
                DiskIndex = props.Get<UInt32>("DiskIndex"),
                Index = props.Get<UInt32>("Index"),
                Type = props.Get<string>("Type"),
            };
        }
    }
}
