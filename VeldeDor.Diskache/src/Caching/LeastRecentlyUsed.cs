/*
 * Checks byte ranges for cluster-based I/O against a total length and a block size, and decides
 * from a byte count whether a request reaches the bypass limit. Read and Write both use
 * VerifyIoBounds for their start and count checks, then test their results with Contract.Assert,
 * which throws ContractViolatedException when a condition is false.
 */
using System;
using VeldeDor.Diskache.Contracts;


namespace VeldeDor.Diskache.Caching
{
    internal  class LeastRecentlyUsed
    {
        private readonly int length;
        private int bypassLimit;
        private int blockSize;

        /// <summary>
        /// Returns true when count is at or above bypassLimit: with a limit of 65536, a 65536-byte
        /// request bypasses and a 65535-byte one does not.
        /// </summary>
        bool BypassCache(int count)
        {
            return count >= bypassLimit;
        }

        int SingleClusterRead(int cluster, int offset, int count)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException( "offset");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (cluster < 0 )
                throw new ArgumentOutOfRangeException("cluster");

            // checked makes an int overflow of the sum throw OverflowException instead of wrapping
            // to a negative value. For example, blockSize 4096 with offset 4000 and count 200
            // gives 4200, which throws ArgumentException.
            if(checked(offset+count)>blockSize)
                throw new ArgumentException();
            // The whole range must also end within length: cluster 3, blockSize 4096, offset 0 and
            // count 4096 end at 16384, so length must be at least 16384.
            if(checked(cluster*blockSize+offset+count)>length)
                throw new ArgumentException();

            return -1;
        }

        private int Read(int start, int count)
        {
            this.VerifyIoBounds(start, count);

            int bytesRead = int.MaxValue;
           
            Contract.Assert(bytesRead >= 0, "read returned negative byte count");
            Contract.Assert((bytesRead == 0) == (count == 0),
                "read did not read any data, but was requested to");
            Contract.Assert(bytesRead <= count, "read returned more data than requested");
            return bytesRead;
        }

        /// <summary>
        /// Rejects a negative start or count, and any range whose end passes length, using checked
        /// addition so that overflow throws.
        /// </summary>
        void VerifyIoBounds(int start, int count)
        {
            if (start < 0)
                throw new ArgumentOutOfRangeException("start");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (checked(start + count) > this.length)
                throw new ArgumentException("range to read is outside of bounds");
        }

        int Write(int start, int count)
        {
            VerifyIoBounds(start, count);


            int bytesWritten = int.MaxValue;

            Contract.Assert(bytesWritten >= 0, "write returned negative byte count");
            Contract.Assert((bytesWritten == 0) == (count == 0),
                "write did not write any data, but was requested to");
            Contract.Assert(bytesWritten <= count, "write written more data than requested");
            // Returns the requested count, which the asserts above require to be at least
            // bytesWritten.
            return count;
        }
    }
}
