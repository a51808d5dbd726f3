/*
 * Declares the WCF contract for one cached disk: lifecycle operations, a write-through mode, a
 * direct-access cap, identity and configuration, and running byte totals. Each property accessor
 * is its own operation, so clients read or set them in separate calls. FaultContract lists the
 * exception types a call may return to the client as typed faults.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace VeldeDor.Diskache.Service
{
    [ServiceContract]
    public interface ICachedDisk
    {
        /// <summary>
        /// Both accessors are operations, so a client can read and switch the WriteThroughState
        /// remotely.
        /// </summary>
        WriteThroughState WriteThrough {
            [OperationContract]
            get;
            [OperationContract]
            set;
        }

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void Start();

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void SafeStop();

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void ForceStop();

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void Terminate();

        UInt64 DirectAccessCap {
            [OperationContract]
            get;
            // Only the setter declares an ArgumentException fault, for cap values it rejects.
            [OperationContract]
            [FaultContract(typeof(ArgumentException))]
            set;
        }

        string ID {
            [OperationContract]
            get;
        }

        UInt64 DirtyBytes {
            [OperationContract]
            get;
        }
        /// <summary>
        /// This getter and StorageSize declare FileNotFoundException faults.
        /// </summary>
        UInt64 CacheSize {
            [OperationContract]
            [FaultContract(typeof(FileNotFoundException))]
            get;
        }
        UInt64 StorageSize {
            [OperationContract]
            [FaultContract(typeof(FileNotFoundException))]
            get;
        }
        DriveConfig Config {
            [OperationContract]
            get;
        }
        bool IsRunning {
            [OperationContract]
            get;
        }
        string LastError {
            [OperationContract]
            get;
        }

        /// <summary>
        /// These request limits and the byte totals below declare InvalidOperationException faults.
        /// </summary>
        int MaxReadRequest {
            [OperationContract]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }
        int MaxWriteRequest {
            [OperationContract]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }

        UInt64 TotalBytesRead {
            [OperationContract]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }
        UInt64 TotalBytesWritten {
            [OperationContract]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }
        UInt64 DirectBytes {
            [OperationContract]
            [FaultContract(typeof(InvalidOperationException))]
            get;
        }
    }
    /// <summary>
    /// EnumMember puts each value into the data contract, and the explicit numbers keep Enabled,
    /// Disabled and Flushing at 0, 1 and 2.
    /// </summary>
    [DataContract]
    public enum WriteThroughState
    {
        [EnumMember]Enabled=0,
        [EnumMember]Disabled= 1,
        [EnumMember]Flushing= 2
    }
}
