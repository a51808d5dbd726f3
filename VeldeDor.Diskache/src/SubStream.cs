/*
 * Exposes a fixed window of another stream, from offset for length bytes, with its own position
 * counted from the window start. Position and Seek move the inner stream to offset + position.
 * Read and Write then use the inner stream where it sits and cut counts at the window end. Closing
 * or disposing the window also closes the inner stream.
 */
using System;
using System.IO;

namespace VeldeDor.Diskache
{
    public sealed class SubStream : Stream
    {
        private readonly long offset;
        private readonly long length;
        private readonly Stream stream;
        private long position;

        /// <summary>
        /// With readPosition, the start comes from the inner stream: inner at 1,500 with offset
        /// 1,000 gives 500. Otherwise it starts at 0 without seeking. validateRange requires offset
        /// + length to fit the inner stream's length.
        /// </summary>
        public SubStream(Stream stream, long length, long offset = 0, bool readPosition = true, bool validateRange = true) {
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", "Offset can not be negative");
            if (length < 0)
                throw new ArgumentOutOfRangeException("length", "Stream length can not be negative");
            if (validateRange && checked(offset + length) > stream.Length)
                throw new ArgumentException("Subrange does not fit into the stream");

            if (readPosition)
                this.position = stream.Position - offset;

            this.stream = stream ?? throw new ArgumentNullException("stream");
            this.offset = offset;
            this.length = length;
        }

        public override long Position {
            get {
                return this.position;
            }
            set {
                if (value < 0)
                    throw new ArgumentOutOfRangeException("Position", "Stream position can not be negative");
                // Position may equal length, the window's end, but not go past it.
                if (value > this.length)
                    throw new IOException("Position beyond the end of stream");
                value += this.offset;
                this.stream.Position = value;
                this.position = value - this.offset;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            // With length 100 and position 90, a request for 20 bytes is cut to 10. At the end the
            // count becomes 0.
            count = (int)Math.Min(count, this.length - this.position);
            var res = this.stream.Read(buffer, offset, count);
            this.position += res;
            return res;
        }
        public override void Write(byte[] buffer, int offset, int count) {
            count = (int)Math.Min(count, this.length - this.position);
            this.stream.Write(buffer, offset, count);
            // Position advances by the cut count, because the inner Write reports no byte total.
            this.position += count;
        }

        public override bool CanRead { get { return this.stream.CanRead; } }
        public override bool CanSeek { get { return this.stream.CanSeek; } }
        public override bool CanWrite { get { return this.stream.CanWrite; } }

        // SubStream can't be extended while it was created within arbitrary Stream
        public override long Length { get { return this.length; } }

        public override void Flush() { this.stream.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) {
            switch (origin) {
                case SeekOrigin.Begin: this.Position = offset; break;
                case SeekOrigin.Current: this.Position = this.position + offset; break;
                // End is relative to the window length, so Seek(-10, End) on a 100-byte window
                // lands at 90. Results outside 0 to length throw from the Position setter.
                case SeekOrigin.End: this.Position = this.length + offset; break;
                default: throw new ArgumentOutOfRangeException("origin");
            }
            return this.position;
        }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        public override void Close() {
            this.stream.Close();
            base.Close();
        }

        protected override void Dispose(bool disposing) {
            if (disposing)
                this.stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
