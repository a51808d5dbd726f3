using System.IO;

namespace VeldeDor.Diskache {
    /// <summary>
    /// Represents type of stream access.
    /// </summary>
	public enum StreamAccessType {
        /// <summary>
        /// <see cref="Stream.Read(byte[], int, int)"/>
        /// </summary>
        Read,
        /// <summary>
        /// <see cref="Stream.Write(byte[], int, int)"/>
        /// </summary>
        Write,

        /// <summary>
        /// <see cref="Stream.Seek(long, SeekOrigin)"/>
        /// </summary>
        Seek,
        /// <summary>
        /// Setter of <see cref="Stream.Position"/> property
        /// </summary>
        SetPosition,
        /// <summary>
        /// Getter of <see cref="Stream.Position"/> property
        /// </summary>
        GetPosition,
    }

    /// <summary>
    /// Represents information about single <see cref="Stream"/> access.
    /// </summary>
    public class StreamAccessLogEntry {
        /// <summary>
        /// Absolute position in stream caused by the access.
        /// </summary>
        public long Position { get; set; }
        /// <summary>
        /// Length of data to be read or written. Zero, if stream was accessed in seek fashion.
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// Type of stream access that caused log entry to record.
        /// </summary>
        public StreamAccessType AccessType { get; set; }
    }
}
