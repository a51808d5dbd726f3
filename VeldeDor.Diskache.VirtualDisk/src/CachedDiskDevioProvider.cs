/*
 * Presents a slow seekable stream as an ImDisk devio block device, with a fast stream used as a
 * cluster-sized cache in front of it. Requests are split into cluster pieces while holding a lock
 * on the entry dictionary. Hits are served from the fast file, misses copy the whole cluster into
 * a reused cache slot, and long runs of uncached clusters can bypass the cache. Clean and free
 * slots sit in an age heap and dirty ones in a write-back heap, which a low-priority background
 * thread drains, or which is drained at once when write-through is on. The first clusters of the
 * fast file hold a table of 64-byte slot records plus an end marker; the table is loaded on
 * construction and rewritten on disposal.
 */
namespace VeldeDor.Diskache.VirtualDisk
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using System.Linq;
	using System.Diagnostics;

	using C5;
	using log4net;
	using LTR.IO.ImDisk.Devio.Server.Providers;

	using Contracts;
	using Service;
	using System.Runtime.InteropServices;

	/// <summary>
	/// FastClusterCountInvariant asserts that the two heaps plus the header clusters account for
	/// every fast cluster, so each slot taken out of a heap has to be put back into one.
	/// </summary>
	public class CachedDiskDevioProvider : DevioProviderManagedBase
	{
		/// <summary>
		/// Both streams are set to null by disposal or by SetFailedState; a null fastFile is what
		/// IsDisposed tests.
		/// </summary>
		volatile Stream slowFile;
		volatile Stream fastFile;
		readonly bool ownsFiles;
		readonly int sectorSize;
		readonly int clusterSize;
		/// <summary>
		/// Maps a slow cluster number to the slot caching it. Free slots are keyed by their negated
		/// cache cluster number; header clusters always take slot 0, so these keys are at most -1
		/// and never clash with real clusters. This object is also the lock guarding the heaps, the
		/// streams and the thread fields.
		/// </summary>
		Dictionary<long, CacheEntry> cacheEntries;
		/// <summary>
		/// Clean slots, free ones included, ordered by CacheEntryLastAccessComparer; DeleteMin
		/// picks the slot to reuse.
		/// </summary>
		IntervalHeap<CacheEntry> ageQueue;
		/// <summary>
		/// Dirty slots waiting to be copied to the slow file, ordered by the same comparer.
		/// </summary>
		IntervalHeap<CacheEntry> writeBackQueue;
		/// <summary>
		/// Scratch cluster for foreground requests. writeBackBuffer is separate because WriteBack()
		/// can run in the middle of a request, through WaitForCleanBlock, after clusterBuffer
		/// already holds data waiting to be stored.
		/// </summary>
		readonly byte[] clusterBuffer;
		readonly byte[] writeBackBuffer;
		volatile bool stopped;
		volatile Thread writeBackThread;
		/// <summary>
		/// Size of one slot record in the table: 17 bytes of data padded with zeros.
		/// </summary>
		const int cacheEntryBytes = 64;
		int? threadID;
		volatile Thread logWriterThread;
		volatile WriteThroughState writeThroughMode = WriteThroughState.Disabled;
		/// <summary>
		/// Ticks of the most recent request; the write-back thread reads this to stay idle while
		/// requests keep coming.
		/// </summary>
		long lastQuery = DateTime.UtcNow.Ticks;
		TimeSpan responseTimeLimit = new TimeSpan(0, 0, 30);
		/// <summary>
		/// Minimum run length, in bytes, for a request piece to skip the cache; UInt64.MaxValue
		/// turns bypassing off.
		/// </summary>
		ulong directAccessCap = UInt64.MaxValue;
		readonly ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();

		/// <summary>
		/// Validates the streams and the geometry, then loads or builds the cache table. If loading
		/// throws and the provider owns the streams, both are closed before the exception
		/// propagates.
		/// </summary>
		public CachedDiskDevioProvider(Stream slowFile, Stream fastFile,
			bool ownsFiles = true, bool forceReinit = false,
			uint sectorSize = 4096, uint clusterSize = 512 * 1024u,
			bool writeThrough = false)
		{
			Arg.IsNotNull (slowFile, nameof (slowFile));
			Arg.IsNotNull (fastFile, nameof (fastFile));
			Arg.Requires (fastFile.CanRead && fastFile.CanWrite && fastFile.CanSeek,
				nameof (fastFile), "fastFile must be readable, writeable and seekable");
			Arg.Requires (slowFile.CanSeek, nameof (slowFile),
				"slowFile must be seekable");
			if (sectorSize < 0x200)
				throw new ArgumentOutOfRangeException(nameof(sectorSize), "sectorSize must be greater or equal to 512");
			Arg.Requires (clusterSize % sectorSize == 0 && clusterSize != 0,
				nameof (clusterSize),
				"clusterSize be divisible by sectorSize and be greater than 0"
			);
			Arg.Requires (slowFile.Length % clusterSize == 0,
				nameof (slowFile),
				"file length must be divisible by cluster size");
			Arg.Requires (fastFile.Length % clusterSize == 0,
				nameof (slowFile),
				"file length must be divisible by cluster size");
			// The cache must be strictly smaller than the store it fronts.
			if (slowFile.Length <= fastFile.Length)
				throw new ArgumentException("cache must be smaller that storage");
			this.DirectBytes = 0;

			CheckSizes(sectorSize, clusterSize);
			this.sectorSize = checked((int)sectorSize);
			this.clusterSize = checked((int)clusterSize);
			this.clusterBuffer = new byte[this.clusterSize];
			this.writeBackBuffer = new byte[this.clusterSize];

			this.slowFile = slowFile;
			this.fastFile = fastFile;
			this.ownsFiles = ownsFiles;
			try {
				this.Initialize (forceReinit, writeThrough);
			} catch (Exception) {
				if (ownsFiles) {
					slowFile.Close ();
					fastFile.Close ();
				}
				throw;
			}
			this.FastClusterCountInvariant();
		}

		/// <summary>
		/// Opens both paths through StreamFactory and owns the resulting streams. A failure while
		/// opening the fast file or while initializing closes whatever was already opened,
		/// innermost first.
		/// </summary>
		public CachedDiskDevioProvider (string slowFile, string fastFile,
			bool forceReinit = false,
			uint sectorSize = 4096, uint clusterSize = 512*1024u,
			bool writeThrough = false)
		{
			Arg.IsNotNull (slowFile, nameof (slowFile));
			Arg.IsNotNull (fastFile, nameof (fastFile));

			this.DirectBytes = 0;

			CheckSizes(sectorSize, clusterSize);
			if (slowFile == null)
				throw new ArgumentNullException("slowFile");
			if (fastFile == null)
				throw new ArgumentNullException("fastFile");
			this.sectorSize = checked ((int)sectorSize);
			this.clusterSize = checked((int)clusterSize);
			this.clusterBuffer = new byte[this.clusterSize];
			this.writeBackBuffer = new byte[this.clusterSize];
			this.ownsFiles = true;
			this.slowFile = StreamFactory.OpenStream(slowFile);
			try {
				this.fastFile = StreamFactory.OpenStream (fastFile);
				try {
					this.Initialize (forceReinit, writeThrough);
				} catch (Exception) {
					try {
						this.fastFile.Dispose ();
					} catch {
					}
					throw;
				}
			} catch (Exception) {
				try {
					this.slowFile.Dispose ();
				} catch {
				}
				throw;
			}
			this.FastClusterCountInvariant();
		}

		/// <summary>
		/// Example: sector 4096 with cluster 512 KiB passes, since 524288 = 128 × 4096; cluster
		/// 6144 with sector 4096 fails the divisibility test.
		/// </summary>
		private static void CheckSizes(uint sectorSize, uint clusterSize)
		{
			if (sectorSize < 0x200 || sectorSize < 64)
				throw new ArgumentOutOfRangeException(nameof(sectorSize));
			if (clusterSize < sectorSize || clusterSize % sectorSize != 0)
				throw new ArgumentOutOfRangeException(nameof(clusterSize));
		}

		/// <summary>
		/// If write-through is requested while the loaded cache still holds dirty entries, the mode
		/// starts as Flushing. The background thread switches it to Enabled once the queue drains.
		/// </summary>
		void Initialize(bool forceReinit, bool writeThrough) {
			try {
				this.InitializeCache (forceReinit);
			} catch (Exception e) {
				this.SetFailedState (e);
				throw;
			}
			if (writeThrough) {
				this.writeThroughMode = this.writeBackQueue.IsEmpty
					? WriteThroughState.Enabled
					: WriteThroughState.Flushing;
				if (!this.writeBackQueue.IsEmpty)
					this.StartWriteBack ();
			}
		}

		/// <summary>
		/// Decides between a fresh table and the stored one; forceReinit discards any stored table.
		/// </summary>
		void InitializeCache(bool forceReinit)
		{
			// Created first: a failure below locks on it while entering the failed state.
			this.cacheEntries = new Dictionary<long, CacheEntry>(this.FastClusterCount);
			if (this.slowFile.Length % this.clusterSize != 0)
				throw new ArgumentException ("Slow file has non-integer number of clusters", nameof (clusterSize));
			if (this.fastFile.Length % this.clusterSize != 0)
				throw new ArgumentException(
					string.Format (
						"Fast file has non-integer number of clusters. Cache size: {0}; cluster size: {1}",
						this.fastFile.Length,
						this.clusterSize),
					                 nameof(clusterSize) );

			// Both heaps are pre-sized to the fast cluster count, the most they can hold.
			this.ageQueue = new IntervalHeap<CacheEntry>(FastClusterCount,
				CacheEntryLastAccessComparer.Instance);
			this.writeBackQueue = new IntervalHeap<CacheEntry>(FastClusterCount,
				CacheEntryLastAccessComparer.Instance);

			if (forceReinit) {
				this.ReinitializeCache ();
				return;
			}

			// The end marker is the record just past the last slot. A zero SlowCluster there is
			// taken to mean a zero-filled fast file that was never initialized.
			var endMarker = this.ReadCacheEntry (this.fastFile, this.FastClusterCount);
			if (endMarker.SlowCluster == 0) {
				this.ReinitializeCache ();
				return;
			}

			// A stored marker holds the negated cluster count of the cache that wrote it, so any
			// other value means the table describes a cache of a different size. The entries are
			// still loaded and the error is logged before it is thrown.
			var error = endMarker.SlowCluster != -this.FastClusterCount
				? new InvalidOperationException (FormattableString.Invariant (
					$"Corrupted cache header: found {this.FastClusterCount} cache blocks when {-endMarker.SlowCluster} expected. Either use old cache file, or specify zero-filled file"))
				: null;
			if (error != null)
				log.Error("Corrupted cached header. Will likely fail ahead.", error);

			LoadCache ();

			if (error != null)
				throw error;
		}

		/// <summary>
		/// Reads the table in order, putting each record in the write-back heap if dirty and in the
		/// age heap otherwise, and keying it in the dictionary. Duplicate slow clusters are
		/// collected instead of stopping at the first one, so the exception thrown lists every
		/// clash.
		/// </summary>
		void LoadCache()
		{
			var errors = new List<Exception>();
			// Records are read in chunks of at most 16M entries, which caps entryBuffer at 1 GiB.
			// For example, 2048 clusters are read in one chunk of 131072 bytes.
			const int blockOfBlocks = 16*1024*1024;
			int chunkSizeInLoadEntries = Math.Min (this.FastClusterCount, blockOfBlocks);
			var entryBuffer = new byte[chunkSizeInLoadEntries * cacheEntryBytes];
			this.fastFile.Position = 0;
			for (int cluster = 0; cluster < this.FastClusterCount; ++cluster)
			{
				// A new chunk starts at every multiple of the chunk size; the last chunk reads
				// only the records that are left.
				if (cluster % chunkSizeInLoadEntries == 0) {
					var amountLeft = Math.Min (this.FastClusterCount - cluster, chunkSizeInLoadEntries);
					var bytesToRead = checked(amountLeft * cacheEntryBytes);
					StreamExtensions.ForceRead (this.fastFile, entryBuffer, offset: 0, bytesToRead);
				}

				var entry = ReadCacheEntry (cluster, entryBuffer, cluster % chunkSizeInLoadEntries * cacheEntryBytes);
				if (entry.IsReserved)
					continue;
				if (entry.IsDirty)
					this.writeBackQueue.Add(ref entry.Handle, entry);
				else
					this.ageQueue.Add(ref entry.Handle, entry);
				try {
					this.cacheEntries.Add(entry.SlowCluster, entry);
				} catch(ArgumentException e) {
					CacheEntry oldEntry;
					this.cacheEntries.TryGetValue (entry.SlowCluster, out oldEntry);
					if (oldEntry == null)
						throw;
					var error = new ArgumentException (
						string.Format(
							"Duplicate cache entry:\n{0}\n{1}",
							entry,
							oldEntry),
						e.ParamName,
						e);
					log.Error ("Failed to load cache:", error);
					errors.Add (error);
				}
			}

			// A single error is rethrown as it is; several are wrapped in an AggregateException.
			switch(errors.Count) {
				case 0: return;
				case 1: throw errors[0];
			default:
				throw new AggregateException ("Cache is corrupted", errors);
			}
		}

		/// <summary>
		/// Both asserts are skipped after disposal or failure, when fastFile is null.
		/// </summary>
		void FastClusterCountInvariant()
		{
			Contract.Assert (this.IsDisposed || FastClusterCount * (long)this.clusterSize == this.fastFile.Length,
				"Cached cluster count does not match cache file length");
			Contract.Assert (this.IsDisposed || this.FastClusterCount == this.ageQueue.Count + this.writeBackQueue.Count + this.CacheHeaderClusterCount,
				"Cached cluster count does not add up from work queues lengths");
		}
		/// <summary>
		/// Example: a 1 GiB fast file with 512 KiB clusters gives 2048; checked throws if the count
		/// does not fit in an int.
		/// </summary>
		int FastClusterCount { get { return checked((int) (this.fastFile.Length / clusterSize)); } }

		/// <summary>
		/// Marks every non-header fast cluster as free, with key and SlowCluster set to -cluster
		/// and access time MinValue, puts them all in the age heap and writes the whole table.
		/// Example: 2048 clusters with one header cluster give slots 1 to 2047 with keys -1 to
		/// -2047.
		/// </summary>
		void ReinitializeCache()
		{
			for (long cluster = this.CacheHeaderClusterCount;
                cluster < this.FastClusterCount;
                ++cluster) {
				var entry = new CacheEntry (cluster);
				entry.SlowCluster = -cluster;
				entry.LastAccess = DateTime.MinValue;
				this.ageQueue.Add (ref entry.Handle, entry);
				this.cacheEntries.Add (entry.SlowCluster, entry);
			}

			this.WriteEntireCache ();
			Contract.Assert(this.ageQueue.Count == this.FastClusterCount - this.CacheHeaderClusterCount,
				"aging queue has incorrect size");
			Contract.Assert(this.writeBackQueue.Count == 0,
				"write back queue is empty");
		}

		/// <summary>
		/// Number of leading fast clusters taken by the table: one 64-byte record per fast cluster
		/// plus the end marker, rounded up to whole clusters. Example: 2048 clusters need 64 × 2049
		/// = 131136 bytes, which fits in one 512 KiB cluster.
		/// </summary>
		long CacheHeaderClusterCount {
			get {
				long cacheHeaderSize = cacheEntryBytes * (FastClusterCount + 1L);
				long cacheHeaderClusterCount = cacheHeaderSize / clusterSize;
				if (cacheHeaderSize % clusterSize > 0)
					cacheHeaderClusterCount++;
				Contract.Assert (
					(cacheHeaderClusterCount * clusterSize / cacheEntryBytes >= FastClusterCount),
					"there is enough space in cache header to describe all cache entries");
				return cacheHeaderClusterCount;
			}
		}

		/// <summary>
		/// Drains the write-back heap in the background, one slot per pass, holding the lock for
		/// each pass. It exits when stopped or when nothing is dirty, clearing writeBackThread so
		/// that StartWriteBack can start a new thread. Any error puts the provider in the failed
		/// state and raises OnWriteError.
		/// </summary>
		void WriteBackThread()
		{
			bool wasaLittleBitTooFast = false;
			while (true) {
				// The one-second pause happens outside the lock, so requests can go ahead during
				// it.
				Thread.Sleep(wasaLittleBitTooFast ? 1000 : 0);
				lock (cacheEntries)
				{
					try {
						if (stopped || this.writeBackQueue.Count == 0) {
							this.writeBackThread = null;
							break;
						}

						var lastQuery = new DateTime(Interlocked.Read(ref this.lastQuery),
								DateTimeKind.Utc);
						// Backs off while dirty slots are fewer than four times the clean ones and
						// a request arrived within the last second. Example: 100 dirty and 50
						// clean gives 100 < 200, so it waits if the disk is busy; with 250 dirty
						// it writes back anyway.
						wasaLittleBitTooFast = this.writeBackQueue.Count < this.ageQueue.Count * 4
							&& lastQuery > DateTime.UtcNow.AddSeconds(-1);
						if (wasaLittleBitTooFast)
							continue;
						this.WriteBack ();
						this.FastClusterCountInvariant ();
					} catch (Exception e) {
						// Cleared first, so that entering the failed state does not join this thread.
						this.writeBackThread = null;
						this.SetFailedState (e);
						if (OnWriteError != null)
							OnWriteError(this, new System.Threading.ThreadExceptionEventArgs(e));
						break;
					}
				}
			}
		}

		/// <summary>
		/// Takes the minimum dirty slot, copies its fast cluster into writeBackBuffer and hands it
		/// to WriteBack(entry, buffer), which moves it to the age heap. Using writeBackBuffer
		/// leaves clusterBuffer intact when a foreground request triggers this.
		/// </summary>
		void WriteBack()
		{
			Contract.Assert(this.writeBackQueue.Count > 0,
				"there's something to write back");
			var initialWriteBackCount = this.writeBackQueue.Count;
			var initialAgeQueueCount = this.ageQueue.Count;
			var firstEntry = this.writeBackQueue.DeleteMin ();
			DebugWrite ("Cleaning cache entry {0:X} to {1:X}", firstEntry.CacheCluster, firstEntry.SlowCluster);
			ReadCluster (this.fastFile, firstEntry.CacheCluster, this.writeBackBuffer);
			this.WriteBack (firstEntry, this.writeBackBuffer);
			Contract.Assert (this.writeBackQueue.Count == initialWriteBackCount - 1, "failed to remove entry from writeback");
			Contract.Assert (this.ageQueue.Count == initialAgeQueueCount + 1, "failed to add entry to aging queue");
		}

		/// <summary>
		/// Copies a cluster image to the slow file, then marks the slot clean, saves its record and
		/// adds it to the age heap. The caller must already have removed the slot from the
		/// write-back heap. Handle is cleared so that Add can assign a new one. When the last dirty
		/// slot is written during Flushing, write-through becomes Enabled.
		/// </summary>
		void WriteBack(CacheEntry entry, byte[] buffer)
		{
			DebugWrite ("Writing back entry: {0:X} to {1:X}", entry.CacheCluster, entry.SlowCluster);
			WriteCluster(this.slowFile, entry.SlowCluster, buffer);

			entry.IsDirty = false;
			entry.Handle = null;
			this.WriteCacheEntry (entry);
			this.ageQueue.Add (ref entry.Handle, entry);
			if (this.writeBackQueue.Count == 0
			    && this.writeThroughMode == WriteThroughState.Flushing)
				this.writeThroughMode = WriteThroughState.Enabled;
		}

		/// <summary>
		/// The check and the start happen under the lock, so two callers cannot start two threads,
		/// and none is started after the provider stops.
		/// </summary>
		void StartWriteBack()
		{
			lock (this.cacheEntries)
			{
				if (this.stopped || this.writeBackThread != null)
					return;
				this.writeBackThread = new System.Threading.Thread (this.WriteBackThread);
				this.writeBackThread.Name = "WriteBack IO";
				this.writeBackThread.Priority = ThreadPriority.Lowest;
				this.writeBackThread.Start ();
			}
		}

		#region public properties
		public WriteThroughState WriteThrough
		{
			get { return this.writeThroughMode; }
			// Flushing is reached only internally. Turning the mode Enabled with dirty data pending
			// enters Flushing and starts a drain.
			set {
				if (value == WriteThroughState.Flushing)
					throw new ArgumentException ();
				lock(this.cacheEntries)
				switch (value) {
					case WriteThroughState.Enabled:
						// Enabling while already Enabled or Flushing leaves the mode as it is.
						if (this.writeThroughMode != WriteThroughState.Disabled)
							return;
						if (this.writeBackQueue.Count > 0) {
							this.writeThroughMode = WriteThroughState.Flushing;
							this.StartWriteBack ();
						} else
							this.writeThroughMode = WriteThroughState.Enabled;
						return;
					case WriteThroughState.Disabled:
						// Disabling during Flushing prevents the later switch to Enabled, because
						// WriteBack only changes a Flushing mode; a running thread still drains
						// the heap.
						this.writeThroughMode = WriteThroughState.Disabled;
						return;
				default:
					throw new NotImplementedException();
				}
			}
		}
		public TimeSpan ResponseTimeLimit { 
			get {
				lock (this.cacheEntries)
					return this.responseTimeLimit;
			}
			set
			{
				// Negative values are rejected except -1 ms, which Thread.Join treats as an
				// unbounded wait. The value is the join timeout used by disposal and by the failed
				// state.
				if (value.TotalMilliseconds < 0 && -1 != value.TotalMilliseconds)
					throw new ArgumentException ("ResponseTimeLimit");
				lock (cacheEntries)
					this.responseTimeLimit = value;
			}
		}

		public UInt64 TotalBytesWritten { get; private set; }
		public UInt64 TotalBytesRead { get; private set; }
		public UInt64 DirectBytes { get; private set; }
		public int MaxWriteRequest { get; private set; }
		public int MaxReadRequest { get; private set; }
		#endregion

		/// <summary>
		/// Serves a read by looping over the range. Each pass either bypasses the cache for a long
		/// uncached run or reads up to one cluster. A pass that returns zero bytes ends the loop
		/// early, so the result can be less than count. Any exception puts the provider in the
		/// failed state, raises OnReadError and is rethrown; once stopped, reads return 0.
		/// </summary>
		public override int Read(byte[] buffer, int bufferOffset,
			int count, long fileOffset)
		{
			if (this.stopped)
				return 0;
			// Stamped before waiting for the lock, so the write-back thread backs off as soon as a
			// request is pending.
			Interlocked.Exchange(ref this.lastQuery, DateTime.UtcNow.Ticks);
			return this.MainThreadLock (this.cacheEntries, ()=> {
				int requestBufferOffset = bufferOffset;
				long requestFileOffset = fileOffset;
				DebugWrite("Read request: {2:X} bytes into {0:X} byte buffer at {1:X} fo: {3:X}", buffer==null?-1:buffer.Length, bufferOffset, count, fileOffset);
				int totalBytes = 0;
				try {
					count = Math.Max (0, count);
					// Clamps the request to the device end; an offset at or past the end leaves
					// count at zero or below, so the loop reads nothing.
					count = (int)Math.Min (count, this.Length - fileOffset);
					this.MaxReadRequest = Math.Max (this.MaxReadRequest, count);

					// A request at least as long as the cap counts as bulk: the slots it touches
					// keep their old access time, so the transfer does not make them look recently
					// used. With the default cap of UInt64.MaxValue no request qualifies.
					var isDirect = checked ((ulong)count) >= this.directAccessCap;
					while (totalBytes < count) {
						if (this.DirectAccess (true, count, buffer, ref fileOffset, ref totalBytes,
							    ref bufferOffset))
							continue;

						int amount = this.SingleClusterRead (
							             buffer, bufferOffset, count - totalBytes,
							             fileOffset, isDirect);
						if (amount == 0)
							break;
						totalBytes += amount;
						bufferOffset += amount;
						fileOffset += amount;
					}
					this.TotalBytesRead += (uint)totalBytes;
					DebugCheckRead (buffer, requestBufferOffset, totalBytes, requestFileOffset);
					this.FastClusterCountInvariant ();
					return totalBytes;
				} catch (Exception e) {
					this.SetFailedState (e);
					log.Error ("Read error occured", e);
					if (OnReadError != null)
						OnReadError.Invoke (this, new System.Threading.ThreadExceptionEventArgs (e));
					throw;
				}
			});
		}

		/// <summary>
		/// Uses the same loop as Read but stores each piece through the bypass or through
		/// SingleClusterWrite. Failures put the provider in the failed state, raise OnWriteError
		/// and are rethrown.
		/// </summary>
		public override int Write (byte[] buffer, int bufferOffset,
			                  int count, long fileOffset)
		{
			if (this.stopped)
				return 0;
			Interlocked.Exchange(ref this.lastQuery, DateTime.UtcNow.Ticks);
			return this.MainThreadLock (this.cacheEntries, ()=> {
				int requestBufferOffset = bufferOffset;
				long requestFileOffset = fileOffset;
				DebugWrite("Write request: {2:X} bytes from {0:X} byte buffer at {1:X} fo: {3:X}", buffer==null?-1:buffer.Length, bufferOffset, count, fileOffset);
				int totalBytes = 0;
				try {
					count = Math.Max (0, count);
					count = (int)Math.Min (count, this.Length - fileOffset);
					this.MaxWriteRequest = Math.Max (this.MaxWriteRequest, count);

					var isDirect = checked((ulong)count) >= this.directAccessCap;
					while (totalBytes < count) {
						if (this.DirectAccess (false, count, buffer, ref fileOffset, ref totalBytes,
							ref bufferOffset))
							continue;

						int amount = this.SingleClusterWrite (
							             buffer, bufferOffset, count - totalBytes,
							             fileOffset, isDirect);
						if (amount == 0)
							break;
						totalBytes += amount;
						bufferOffset += amount;
						fileOffset += amount;
					}
					this.TotalBytesWritten += (uint)totalBytes;
					this.DebugCheckWrite (buffer, requestBufferOffset, totalBytes, requestFileOffset);
					this.FastClusterCountInvariant ();
					return totalBytes;
				} catch (Exception e) {
					this.SetFailedState (e);
					log.Error("Write error occured", e);
					if (OnWriteError != null)
						OnWriteError(this, new System.Threading.ThreadExceptionEventArgs(e));
					throw;
				}
			});
		}

		/// <summary>
		/// Reads the part of the request that lies in one cluster: from its slot if the cluster is
		/// mapped, otherwise from the slow file through a new slot. Example: with 512 KiB clusters,
		/// offset 0x7F000 and 0x4000 bytes requested give cluster 0 at offset 0x7F000, and only
		/// 0x1000 bytes are served in this pass.
		/// </summary>
		private int SingleClusterRead(byte[] buffer, int bufferoffset, int count, long fileoffset, bool isDirect)
		{
			if (count < 0)
				throw new ArgumentOutOfRangeException("count", "amount to read must not be negative");
			if (count == 0) return 0;
			Interlocked.Exchange(ref this.lastQuery, DateTime.UtcNow.Ticks);
			this.ReadRequestCount++;

			int offsetInCluster;
			var cluster = this.ClusterOf(fileoffset, out offsetInCluster);
			count = Math.Min(count, this.clusterSize - offsetInCluster);
			if(cacheEntries.ContainsKey(cluster))
				return ReadCache(buffer, bufferoffset, count, cluster, offsetInCluster, isDirect);
			else
				return ReadSlow(buffer, bufferoffset, count, cluster, offsetInCluster, isDirect);
		}

		/// <summary>
		/// A clone carrying the new access time replaces the old entry at its heap handle, which
		/// reorders the heap, and takes over the dictionary key. The heap calls do no I/O, so the
		/// position set first still holds for the read. The count returned is what the stream
		/// delivered and may be short.
		/// </summary>
		private int ReadCache(byte[] buffer, int bufferoffset, int count, long cluster, int inCluster, bool isDirect)
		{
			var oldEntry = this.cacheEntries[cluster];
			this.fastFile.Position = oldEntry.CacheCluster * this.clusterSize + inCluster;

			var entry = oldEntry.Clone ();

			if (!isDirect)
				entry.LastAccess = DateTime.UtcNow;
			if (!entry.IsDirty)
				this.ageQueue.Replace (entry.Handle, entry);
			else
				this.writeBackQueue.Replace (entry.Handle, entry);
			this.cacheEntries [cluster] = entry;

			this.DebugWrite("Read from {0} cache entry {1:X} for {2:X}",
				entry.IsDirty ? "dirty" : "clean",
				entry.CacheCluster, entry.SlowCluster);
			return this.fastFile.Read(buffer, bufferoffset, count);
		}

		/// <summary>
		/// On a miss the whole slow cluster is read into clusterBuffer, then a free slot is taken,
		/// given the slow cluster's key and filled, and the requested part is copied out. If the
		/// slow cluster cannot be read in full, 0 is returned and the caller stops. If writing the
		/// slot fails, the slot gets its old key back and returns to the age heap before the
		/// exception is rethrown.
		/// </summary>
		private int ReadSlow(byte[] buffer, int bufferoffset, int count, long cluster,
			int inCluster, bool isDirect)
		{
			this.ReadMissCount++;
			if (!this.ReadSlow(cluster))
				return 0;
			var entry = this.AllocateCacheEntry ();
			// Drops the free key that TryReallocateLRU gave the slot.
			this.cacheEntries.Remove (entry.SlowCluster);
			long oldCluster = entry.SlowCluster;
			try {
				entry.SlowCluster = cluster;
				this.DebugWrite ("Using cache entry {0:X} for block {1:X}", entry.CacheCluster, entry.SlowCluster);
				this.fastFile.Position = entry.CacheCluster * this.clusterSize;
				this.fastFile.Write (this.clusterBuffer, 0, this.clusterSize);
			} catch (Exception) {
				entry.SlowCluster = oldCluster;
				entry.LastAccess = DateTime.UtcNow;
				this.cacheEntries [oldCluster] = entry;
				this.ageQueue.Add (ref entry.Handle, entry);
				throw;
			}
			if (!isDirect)
				entry.LastAccess = DateTime.UtcNow;
			this.cacheEntries [cluster] = entry;
			this.ageQueue.Add (ref entry.Handle, entry);
			System.Array.Copy (this.clusterBuffer, inCluster, buffer, bufferoffset, count);
			return count;
		}

		/// <summary>
		/// Writes data to one cluster
		/// </summary>
		/// <param name="buffer">buffer to write data from</param>
		/// <param name="bufferoffset">offset into buffer</param>
		/// <param name="count">amount of data to write</param>
		/// <param name="fileoffset">offset into virtual file</param>
		/// <returns>amount of data actually written</returns>
		private int SingleClusterWrite(byte[] buffer, int bufferoffset, int count, long fileoffset, bool isDirect)
		{
			if (count < 0)
				throw new ArgumentOutOfRangeException("count", "amount to write must not be negative");
			if (count == 0) return 0;
			Interlocked.Exchange(ref this.lastQuery, DateTime.UtcNow.Ticks);
			this.WriteRequestCount++;

			int offsetInCluster;
			var cluster = this.ClusterOf(fileoffset, out offsetInCluster);
			count = Math.Min(count, this.clusterSize - offsetInCluster);
			// Makes sure a clean slot exists before any branch below allocates one.
			this.EnsureNonDirtyCacheEntry ();

			switch (this.writeThroughMode)
			{
				case WriteThroughState.Enabled:
				case WriteThroughState.Flushing:
					// Write-through on a mapped cluster: the new bytes are merged into a full
					// image of the slot in clusterBuffer, the image is stored to the slow file,
					// and then the slot is rewritten, leaving it clean.
					if (cacheEntries.ContainsKey (cluster)) {
						var entry = cacheEntries [cluster];
						// A dirty slot leaves the write-back heap first; WriteBack then stores the
						// merged image to the slow file and returns the slot to the age heap as
						// clean.
						if (entry.IsDirty) {
							this.ExtractDirtyCacheEntry (entry, this.clusterBuffer);
							System.Array.Copy (buffer, bufferoffset, this.clusterBuffer, offsetInCluster, count);
							if (!isDirect)
								entry.LastAccess = DateTime.UtcNow;
							this.WriteBack (entry, this.clusterBuffer);
						} else {
							// A clean slot stays in the age heap and is reordered through a clone
							// carrying the new access time.
							ReadCluster (this.fastFile, entry.CacheCluster, this.clusterBuffer);
							entry = entry.Clone ();
							System.Array.Copy (buffer, bufferoffset, this.clusterBuffer, offsetInCluster, count);
							if (!isDirect)
								entry.LastAccess = DateTime.UtcNow;
							this.ageQueue.Replace (entry.Handle, entry);
							this.cacheEntries [cluster] = entry;

							this.DebugWrite("Write to slow cluster {0:X}", entry.SlowCluster);
							WriteCluster (this.slowFile, entry.SlowCluster, this.clusterBuffer);
						}
						this.DebugWrite("Cache at {0:X} synchronized data from {1:X}", entry.CacheCluster, entry.SlowCluster);
						// Both branches end by rewriting the whole slot, so the cache matches what
						// was stored to the slow file.
						WriteCluster (this.fastFile, entry.CacheCluster, this.clusterBuffer);
						return count;
					}
					// In write-through mode an uncached cluster still goes through WriteSlow,
					// which leaves it dirty in the cache, and is then written back at once.
					var written = WriteSlow(buffer, bufferoffset, count, offsetInCluster, cluster, isDirect);
					if (written != 0)
						this.WriteBack (this.ExtractDirtyCacheEntry (cacheEntries [cluster], this.clusterBuffer), this.clusterBuffer);
					return written;

				case WriteThroughState.Disabled:
					// Without write-through, new data stays in the cache as dirty until it is
					// written back.
					if (!cacheEntries.ContainsKey(cluster))
						return WriteSlow(buffer, bufferoffset, count, offsetInCluster, cluster, isDirect);
					else
						return WriteCache(buffer, bufferoffset, count, cluster, offsetInCluster, isDirect);

				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// If the age heap is empty, writes back one dirty slot at once so that a clean slot
		/// exists.
		/// </summary>
		private void EnsureNonDirtyCacheEntry() {
			if (this.ageQueue.Count > 0)
				return;
			this.WriteBack ();
		}

		/// <summary>
		/// Removes a dirty slot from the write-back heap and loads its current fast contents into
		/// the given buffer. Handle is cleared so that WriteBack can add the slot to the age heap;
		/// the entry stays dirty until WriteBack clears the flag.
		/// </summary>
		private CacheEntry ExtractDirtyCacheEntry(CacheEntry entry, byte[] cluster)
		{
			this.writeBackQueue.Delete (entry.Handle);
			entry.Handle = null;
			this.DebugWrite("Dirty cluster read & clean: cache: {0:X} slow: {1:X}", entry.CacheCluster, entry.SlowCluster);
			ReadCluster (this.fastFile, entry.CacheCluster, cluster);
			return entry;
		}

		/// <summary>
		/// Stores a write to an unmapped cluster by filling a newly allocated slot with the full
		/// cluster image and marking it dirty. A partial write first reads the rest of the cluster
		/// from the slow file. Example: with 512 KiB clusters, offset 0 with count 0x80000 skips
		/// that read, while offset 0x10 with 0x100 bytes does not. The record is saved so the dirty
		/// state is found again by LoadCache.
		/// </summary>
		private int WriteSlow(byte[] buffer, int bufferoffset, int count,
			int inCluster, long cluster, bool isDirect)
		{
			this.WriteMissCount++;
			if (inCluster != 0 || count != this.clusterSize)
				if (!this.ReadSlow(cluster))
					return 0;
			System.Array.Copy(buffer, bufferoffset, clusterBuffer, inCluster, count);
			// Allocation comes after clusterBuffer is filled; any write-back it triggers uses
			// writeBackBuffer, so the image is kept.
			var entry = this.AllocateCacheEntry();
			this.cacheEntries.Remove (entry.SlowCluster);
			entry.SlowCluster = cluster;
			this.fastFile.Position = entry.CacheCluster * this.clusterSize;
			this.DebugWrite("Write to cache entry {0:X} for {1:X}", entry.CacheCluster, entry.SlowCluster);
			this.fastFile.Write(this.clusterBuffer, 0, this.clusterSize);
			if (!isDirect)
				entry.LastAccess = DateTime.UtcNow;
			this.cacheEntries[cluster] = entry;
			entry.IsDirty = true;
			this.writeBackQueue.Add(ref entry.Handle, entry);
			this.WriteCacheEntry (entry);
			return count;
		}

		/// <summary>
		/// Writes only the requested bytes into the mapped slot and marks it dirty. The data is
		/// written before WriteCacheEntry, which moves the fast file's position. A clean slot moves
		/// from the age heap to the write-back heap and its record is saved; a slot that was
		/// already dirty is only reordered.
		/// </summary>
		private int WriteCache (byte[] buffer, int bufferoffset, int count,
			long cluster, int inCluster, bool isDirect)
		{
			var oldEntry = this.cacheEntries[cluster];
			this.fastFile.Position = oldEntry.CacheCluster * this.clusterSize + inCluster;
			var wasDirty = oldEntry.IsDirty;

			var entry = oldEntry.Clone();
			if (!isDirect)
				entry.LastAccess = DateTime.UtcNow;
			entry.IsDirty = true;
			this.fastFile.Write(buffer, bufferoffset, count);
			if (!wasDirty) {
				this.DebugWrite("Write to clean cache entry {0:X} for {1:X}",
					entry.CacheCluster, entry.SlowCluster);
				this.WriteCacheEntry (entry);
				this.ageQueue.Delete (oldEntry.Handle);
				oldEntry.Handle = null;
				this.writeBackQueue.Add (ref entry.Handle, entry);
			} else {
				this.DebugWrite("Write to dirty cache entry {0:X} for {1:X}",
					entry.CacheCluster, entry.SlowCluster);
				this.writeBackQueue.Replace (entry.Handle, entry);
			}
			this.cacheEntries [cluster] = entry;
			return count;
		}

		private delegate int AccessFunc(byte[] buffer, int bufferOffset, int count, long fileOffset);
		/// <summary>
		/// Tries to serve the next part of a request directly from or to the slow file and advances
		/// the three cursors by the amount moved. It returns false when no run qualifies or nothing
		/// was moved, and the caller then falls back to the single-cluster path.
		/// </summary>
		private bool DirectAccess(bool read, int count, byte[] buffer,
			ref long fileOffset, ref int totalBytes, ref int bufferOffset)
		{
			AccessFunc access = read ? (AccessFunc)DirectRead : DirectWrite;

			var directAccessAmount = this.DirectAccessAmount(count - totalBytes, fileOffset);
			if (directAccessAmount == 0)
				return false;
			directAccessAmount = access (buffer, bufferOffset, directAccessAmount, fileOffset);
			this.DebugWrite ("DirectAccess at fo: {0:X}, {1:X} bytes {2} (of {4:X}) to {3:X}",
				fileOffset, directAccessAmount, read ? "r" : "w", bufferOffset, directAccessAmount);
			if (directAccessAmount == 0)
				return false;
			this.DirectBytes += (uint)directAccessAmount;
			totalBytes += directAccessAmount;
			bufferOffset += directAccessAmount;
			fileOffset += directAccessAmount;
			return true;
		}

		/// <summary>
		/// Measures the run of consecutive unmapped clusters starting at fileOffset, limited to
		/// count, and returns it only if it reaches the cap. Example: cap 1 MiB, 512 KiB clusters,
		/// 3 MiB from offset 0 with clusters 0 to 3 unmapped and cluster 4 mapped gives 2 MiB.
		/// After that, cluster 4 ends the run at length 0, and the last 512 KiB is below the cap,
		/// so both go through the cache.
		/// </summary>
		private int DirectAccessAmount(int count, long fileOffset) {
			if (this.directAccessCap > (ulong)count)
				return 0; // short read/write optimization
			var amount = 0;
			int offsetInCluster;

			while (count > 0
			       && !this.cacheEntries.ContainsKey (
				       this.ClusterOf (fileOffset, out offsetInCluster))) {
				var clusterLeft = Math.Min (count, this.clusterSize - offsetInCluster);
				amount += clusterLeft;
				fileOffset += clusterLeft;
				count -= clusterLeft;
			}

			if ((ulong)amount < this.directAccessCap)
				return 0;
			return amount;
		}

		/// <summary>
		/// A bypass run contains only unmapped clusters, so no slot holds a copy of the data
		/// written here.
		/// </summary>
		int DirectWrite(byte[] buffer, int bufferOffset, int directAccessAmount, long fileOffset)
		{
			this.slowFile.Position = fileOffset;
			this.slowFile.Write (buffer, bufferOffset, directAccessAmount);
			return directAccessAmount;
		}

		int DirectRead(byte[] buffer, int bufferOffset, int directAccessAmount, long fileOffset)
		{
			this.slowFile.Position = fileOffset;
			return this.slowFile.Read (buffer, bufferOffset, directAccessAmount);
		}

		public ulong DirectAccessCap {
			get {return this.directAccessCap;}
			set {
				// The cap must be a whole number of clusters, or UInt64.MaxValue to turn bypassing
				// off; zero is rejected.
				if (value != UInt64.MaxValue
					&& value % (ulong)this.clusterSize != 0)
					throw new ArgumentException("DirectAccessCap");
				if (value == 0)
					throw new ArgumentException("DirectAccessCap");
				lock(this.cacheEntries)
					this.directAccessCap = value;
			}
		}

		/// <summary>
		/// Example: with 512 KiB clusters, offset 0x180010 gives cluster 3 and offset 0x10.
		/// </summary>
		private long ClusterOf(long offset, out int offsetInCluster)
		{
			var cluster = offset / this.clusterSize;
			offsetInCluster = checked((int)(offset % this.clusterSize));
			return cluster;
		}

		/// <summary>
		/// Takes the minimum clean slot, or, if there is none, writes back one dirty slot and tries
		/// again.
		/// </summary>
		private CacheEntry AllocateCacheEntry()
		{
			return this.TryReallocateLRU() ?? this.WaitForCleanBlock();
		}

		/// <summary>
		/// Frees the minimum clean slot: its old key is dropped, it is re-keyed as free
		/// (-CacheCluster, access time MinValue) and its record is saved. The slot is returned
		/// without being in any heap, so the caller must add it to one to keep the invariant.
		/// Returns null when no clean slot exists.
		/// </summary>
		private CacheEntry TryReallocateLRU()
		{
			// Starts background write-back when clean slots fall below three times the dirty ones;
			// for example, 100 clean and 40 dirty gives 100 < 120.
			if (this.ageQueue.Count < this.writeBackQueue.Count * 3)
				this.StartWriteBack ();
			if (this.ageQueue.Count == 0)
				return null;
			var min = this.ageQueue.DeleteMin ();
			DebugWrite ("Cache entry {0:X} removed from the read cache", min.CacheCluster);
			this.cacheEntries.Remove(min.SlowCluster);
			min.Handle = null;
			min.LastAccess = DateTime.MinValue;
			min.SlowCluster = -min.CacheCluster;
			this.cacheEntries.Add(min.SlowCluster, min);
			this.WriteCacheEntry(min);
			return min;
		}

		private bool ReadSlow(long cluster)
		{
			return TryReadCluster (this.slowFile, cluster, this.clusterBuffer);
		}

		private void ReadCluster(Stream stream, long cluster, byte[] targetBuffer)
		{
			if (!TryReadCluster (stream, cluster, targetBuffer))
				throw new IOException ();
		}

		/// <summary>
		/// Fills the buffer starting at cluster × clusterSize, looping over short reads; returns
		/// false if the stream ends first.
		/// </summary>
		private bool TryReadCluster(Stream stream, long cluster, byte[] targetBuffer)
		{
			stream.Position = cluster * this.clusterSize;
			int bytesRead = 0;
			while (bytesRead < clusterSize) {
				var toRead = clusterSize - bytesRead;
				var readNow = stream.Read(targetBuffer, bytesRead, toRead);
				if (readNow <= 0)
					return false;
				bytesRead += readNow;
			}
			return true;
		}

		/// <summary>
		/// Writes a whole cluster image at its cluster position, taking the cluster size from the
		/// buffer length. A COMException is retried up to 15 times, sleeping 50 ms and doubling
		/// each time up to 819200 ms. After that, one last unguarded attempt lets any exception
		/// through; other exception types propagate at once.
		/// </summary>
		private static void WriteCluster(Stream stream, long cluster, byte[] clusterBuffer)
		{
			const int comTriesBeforeException = 15;
			int sleep = 50; //ms
			for (int i = 0; i < comTriesBeforeException; ++i) {
				try {
					stream.Position =
						cluster * clusterBuffer.Length;
					stream.Write (
						clusterBuffer,
						0,
						clusterBuffer.Length);
					return;
				} catch (COMException) {
				}

				Thread.Sleep (sleep);
				checked {
					sleep *= 2;
				}
			}

			stream.Position =
				cluster * clusterBuffer.Length;
			stream.Write (
				clusterBuffer,
				0,
				clusterBuffer.Length);
		}

		/// <summary>
		/// Once EnsureNonDirtyCacheEntry has added a slot to the age heap, the repeated allocation
		/// takes it.
		/// </summary>
		private CacheEntry WaitForCleanBlock() {
			this.EnsureNonDirtyCacheEntry ();
			return this.AllocateCacheEntry ();
		}

		/// <summary>
		/// Reads the record for a slot from position cluster × 64; here it is used for the end
		/// marker at index FastClusterCount.
		/// </summary>
		private CacheEntry ReadCacheEntry(Stream source, long cluster)
		{
			source.Position = checked(cluster * cacheEntryBytes);

			var entryBuffer = new byte[cacheEntryBytes];
			if (this.fastFile.Read (entryBuffer, 0, cacheEntryBytes) != cacheEntryBytes)
				throw new IOException ();

			return ReadCacheEntry (cluster, entryBuffer, startingIndex: 0);
		}

		/// <summary>
		/// Record layout in machine byte order: byte 0 is the dirty flag, bytes 1–8 the slow
		/// cluster, bytes 9–16 the last access ticks as UTC; the rest of the 64 bytes is unused.
		/// </summary>
		static private CacheEntry ReadCacheEntry(
			long cluster, byte[] entryBuffer, int startingIndex)
		{
			var isDirty = BitConverter.ToBoolean (entryBuffer, startingIndex);
			var slowCluster = BitConverter.ToInt64 (entryBuffer, startingIndex + 1);
			var lastAccess = BitConverter.ToInt64 (entryBuffer, startingIndex + 9);

			return new CacheEntry(cluster)
			{
				IsDirty = isDirty,
				SlowCluster = slowCluster,
				LastAccess = new DateTime(lastAccess, DateTimeKind.Utc)
			};
		}

		/// <summary>
		/// Writes the 17-byte record padded with zeros at CacheCluster × 64 and flushes, so every
		/// record change reaches the stream at once.
		/// </summary>
		private void WriteCacheEntry(Stream stream, CacheEntry entry)
		{
			stream.Position = checked(entry.CacheCluster * cacheEntryBytes);
			var entryBytes =
				BitConverter.GetBytes (entry.IsDirty)
				.Concat (BitConverter.GetBytes (entry.SlowCluster))
				.Concat (BitConverter.GetBytes (entry.LastAccess.Ticks))
				.ToArray();
			var completeEntryBytes = new byte[cacheEntryBytes];
			Array.Copy (entryBytes, completeEntryBytes, entryBytes.Length);
			stream.Write(completeEntryBytes, 0, cacheEntryBytes);
			stream.Flush();
		}

		private void WriteCacheEntry(CacheEntry cacheEntry)
		{
			this.WriteCacheEntry(this.fastFile, cacheEntry);
		}

		#region public overrides
		public override bool CanWrite
		{
			get { return true; }
		}
		/// <summary>
		/// Rounded down to whole sectors; the lengths are also checked to be multiples of the
		/// cluster size, which is itself a multiple of the sector size.
		/// </summary>
		public override long Length {
			get {
				return (this.slowFile.Length / this.SectorSize) *
				this.SectorSize;
			}
		}

		public long CacheSize {
			get {
				return (this.fastFile.Length / this.SectorSize) *
				this.SectorSize;
			}
		}

		public long StoreSize {
			get {
				return (this.slowFile.Length / this.SectorSize) *
				this.SectorSize;
			}
		}

		public override uint SectorSize
		{
			get {
				return (uint)this.sectorSize;
			}
		}

		public Int64 ReadRequestCount { get; private set; }
		public Int64 WriteRequestCount { get; private set; }
		public Int64 ReadMissCount { get; private set; }
		public Int64 WriteMissCount {get; set;}
		#endregion

		#region statistics (public properties) uix area

		/// <summary>
		/// Number of dirty slots times the cluster size.
		/// </summary>
		public UInt64 DirtyBytes {
			get { lock(cacheEntries) return checked((ulong)this.writeBackQueue.Count * (ulong)this.clusterSize); }
		}

		public int ClusterSize
		{
			get { return this.clusterSize; }
		}
		#endregion

		/// <summary>
		/// True after disposal and after SetFailedState, both of which set the streams to null.
		/// </summary>
		private bool IsDisposed { get { return this.fastFile == null; } }

		/// <summary>
		/// Stops background work, waits for write-back, then rewrites the whole table so that
		/// access times and clean mappings reach the fast file before owned streams close. After
		/// the failed state the streams are already null, so only the base class is disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && !IsDisposed) {
				// Set first so that the write-back and logger threads leave their loops and no new
				// thread starts.
				this.stopped = true;
				this.TerminateWriteBackThread ();

				this.WriteEntireCache ();

				if (this.ownsFiles) {
					this.fastFile.Close ();
					this.slowFile.Close ();
				}

				Thread logWriterThread;
				lock(this.cacheEntries)
					logWriterThread = this.logWriterThread;
				if (logWriterThread != null)
					logWriterThread.Join (this.responseTimeLimit);
				this.fastFile = null;
				this.slowFile = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Joins outside the lock, because the thread needs the lock to see that it should stop;
		/// after ResponseTimeLimit it gives up with a warning.
		/// </summary>
		private void TerminateWriteBackThread()
		{
			Thread writeBackThread;
			lock (this.cacheEntries)
				writeBackThread = this.writeBackThread;
			if (writeBackThread != null && !writeBackThread.Join (this.responseTimeLimit))
				log.Warn ("WriteBack join failed");
		}

		/// <summary>
		/// Detaches both streams first, so IsDisposed turns true and Dispose and the invariant
		/// checks skip their work; then it closes owned streams and waits for the write-back
		/// thread.
		/// </summary>
		private void SetFailedState(Exception cause = null) {
			var oldFast = this.fastFile;
			var oldSlow = this.slowFile;
			(this.fastFile, this.slowFile) = default((Stream,Stream));
			this.stopped = true;
			if (this.ownsFiles) {
				oldFast.Close ();
				oldSlow.Close ();
			}
			this.TerminateWriteBackThread ();
			if (cause != null)
				log.Error("Entering failed state", cause);
		}

		/// <summary>
		/// Waits for the lock in 500 ms steps and stamps lastQuery each time, so a long wait keeps
		/// the write-back thread backing off.
		/// </summary>
		TResult MainThreadLock<TResult>(object obj, Func<TResult> operation)
		{
			for (;!Monitor.TryEnter (obj, 500);)
				Interlocked.Exchange (ref this.lastQuery, DateTime.UtcNow.Ticks);
			try {
				return operation ();
			} finally {
				Monitor.Exit (obj);
			}
		}

		/// <summary>
		/// Builds the full table in memory and copies it to the start of the fast file in one pass.
		/// It holds Int64.MinValue records for the header clusters, one record per dictionary entry
		/// at its slot, and the end marker holding -FastClusterCount. CacheHeaderClusterCount makes
		/// sure the marker fits inside the header clusters.
		/// </summary>
		private void WriteEntireCache ()
		{
			var output = new MemoryStream (checked((int)(this.CacheHeaderClusterCount * this.clusterSize)));
			for (long cluster = 0; cluster < this.CacheHeaderClusterCount; ++cluster) {
				var entry = new CacheEntry (cluster);
				entry.SlowCluster = Int64.MinValue;
				this.WriteCacheEntry (output, entry);
			}

			foreach (var entry in this.cacheEntries.Values.OrderBy(e=>e.CacheCluster))
				WriteCacheEntry (output, entry);

			var endMarker = new CacheEntry (this.FastClusterCount);
			endMarker.SlowCluster = -this.FastClusterCount; // mark it as last
			this.WriteCacheEntry (output, endMarker);

			output.Flush ();
			output.Position = 0;
			this.fastFile.Position = 0;
			output.CopyTo (this.fastFile);
			this.fastFile.Flush ();
		}

		#region events
		/// <summary>
		/// Raised on the failing thread after the failed state is entered; write errors include
		/// those from the write-back thread.
		/// </summary>
		public event System.Threading.ThreadExceptionEventHandler
			OnReadError;
		public event System.Threading.ThreadExceptionEventHandler
			OnWriteError;
		#endregion

		#region Debug
		static readonly ILog log = LogManager.GetLogger (typeof (CachedDiskDevioProvider));

		/// <summary>
		/// Remembers the first calling thread and throws if another thread calls; calls to this
		/// method are compiled only when FAKE is defined.
		/// </summary>
		[Conditional ("FAKE")]
		private void VerifySingleThread()
		{
			if (this.threadID.HasValue
				&& !this.threadID.Equals (Thread.CurrentThread.ManagedThreadId))
				throw new System.InvalidOperationException ("Single thread assertion violated");
			this.threadID = Thread.CurrentThread.ManagedThreadId;
		}

		/// <summary>
		/// Passes logQueue to log4net, polling every 100 ms until stopped, then clears
		/// logWriterThread under the lock.
		/// </summary>
		private void LogWriterThread()
		{
			while (!this.stopped) {
				string entry;
				if (this.logQueue.TryDequeue (out entry))
					log.Debug (entry);
				else
					Thread.Sleep (100);
			}
			lock(this.cacheEntries)
				this.logWriterThread = null;
		}

		/// <summary>
		/// Does nothing unless DebugFile is set; starts the logger thread on first use and queues
		/// the formatted message.
		/// </summary>
		private void DebugWrite(string format, params object[] args) {
			if (this.DebugFile == null)
				return;
			lock(this.cacheEntries)
				if (this.logWriterThread == null)
					this.StartLogWriter ();
			this.logQueue.Enqueue (string.Format (format, args));
		}

		private void StartLogWriter() {
			lock (this.cacheEntries)
			{
				if (this.stopped || this.logWriterThread != null)
					return;
				this.logWriterThread = new System.Threading.Thread (this.LogWriterThread);
				this.logWriterThread.Name = "Logger";
				this.logWriterThread.Priority = ThreadPriority.Lowest;
				this.logWriterThread.Start ();
			}
		}

		/// <summary>
		/// When set, acts as a mirror of the virtual disk: every write is copied into it, every
		/// read is compared against it, and debug messages are logged.
		/// </summary>
		public Stream DebugFile {
			get;set;
		}

		private void DebugCheckWrite(byte[] buffer, int bufferOffset, int count, long fileOffset)
		{
			if (this.DebugFile == null)
				return;
			this.DebugFile.Position = fileOffset;
			this.DebugFile.Write (buffer, bufferOffset, count);
			this.DebugFile.Flush ();
		}

		/// <summary>
		/// Throws if any returned byte differs from the mirror, naming the cluster and offset of
		/// the first mismatch. Example: with 512 KiB clusters, a mismatch at index 5 of a read at
		/// 0x80000 reports cluster 1, offset 5.
		/// </summary>
		private void DebugCheckRead(byte[] buffer, int bufferOffset, int count, long fileOffset)
		{
			if (this.DebugFile == null)
				return;
			var expectedData = new byte[count];

			this.DebugFile.Position = fileOffset;
			this.DebugFile.ForceRead (expectedData, 0, count);

			var errorIndex = CheckData (buffer, bufferOffset, expectedData);
			int offsetInCluster;
			// Math.Max keeps the offset valid when no mismatch was found and the index is -1.
			var errorCluster = this.ClusterOf(fileOffset + Math.Max(errorIndex, 0), out offsetInCluster);
			if (errorIndex >= 0)
				throw new System.InvalidOperationException (
					string.Format("Incorrect data read from cluster {0:X} at offset {1:X}",
						errorCluster, offsetInCluster));
		}

		/// <summary>
		/// Returns the index of the first differing byte, or -1 if all bytes match.
		/// </summary>
		static private int CheckData(byte[] buffer, int bufferOffset, byte[] expected) {
			for (int i = 0; i < expected.Length; ++i)
				if (buffer [checked (i + bufferOffset)] != expected [i])
					return i;
			return -1;
		}
		#endregion
	}
}
