using System;
using System.IO;

namespace VeldeDor.Diskache {
    /// <summary>
    /// Lets callers read and write any range of a stream that accepts only whole, aligned blocks,
    /// such as a file opened without buffering. The inner stream is read and written only in
    /// blocks of the alignment; a partial block at either end is read, merged and written back.
    /// Closing this stream closes the inner one.
    /// </summary>
    public sealed class AlignedStream : Stream {
        readonly Stream inner;
        readonly int alignment;
        long position;

        public AlignedStream(Stream inner, int alignment) {
            if (alignment <= 0)
                throw new ArgumentOutOfRangeException(nameof(alignment), "Alignment must be positive");
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.alignment = alignment;
        }

        public override int Read(byte[] buffer, int offset, int count) {
            count = (int)Math.Max(0, Math.Min(count, this.Length - this.position));
            if (count == 0)
                return 0;
            var blocks = this.ReadBlocks(count, out var inBlock);
            Array.Copy(blocks, inBlock, buffer, offset, count);
            this.position += count;
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count) {
            if (count <= 0)
                return;
            var blocks = this.ReadBlocks(count, out var inBlock);
            Array.Copy(buffer, offset, blocks, inBlock, count);
            this.inner.Position = this.position - inBlock;
            this.inner.Write(blocks, 0, blocks.Length);
            this.position += count;
        }

        /// <summary>
        /// Reads the aligned blocks that hold count bytes from the current position. Past the end
        /// of the inner stream the blocks stay zero.
        /// </summary>
        byte[] ReadBlocks(int count, out int inBlock) {
            inBlock = (int)(this.position % this.alignment);
            var blocks = new byte[checked((inBlock + count + this.alignment - 1) / this.alignment * this.alignment)];
            this.inner.Position = this.position - inBlock;
            for (int read = 0, justRead = -1; read < blocks.Length && justRead != 0; read += justRead)
                justRead = this.inner.Read(blocks, read, blocks.Length - read);
            return blocks;
        }

        public override bool CanRead => this.inner.CanRead;
        public override bool CanSeek => this.inner.CanSeek;
        public override bool CanWrite => this.inner.CanWrite;
        public override long Length => this.inner.Length;

        public override long Position {
            get => this.position;
            set {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value), "Stream position can not be negative");
                this.position = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin) {
            switch (origin) {
                case SeekOrigin.Begin: this.Position = offset; break;
                case SeekOrigin.Current: this.Position = this.position + offset; break;
                case SeekOrigin.End: this.Position = this.Length + offset; break;
                default: throw new ArgumentOutOfRangeException(nameof(origin));
            }
            return this.position;
        }

        public override void Flush() => this.inner.Flush();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing) {
            if (disposing)
                this.inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
