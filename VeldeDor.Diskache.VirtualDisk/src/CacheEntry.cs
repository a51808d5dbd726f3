namespace VeldeDor.Diskache.VirtualDisk
{
	using System;
	using System.Collections.Generic;

	using C5;

	/// <summary>
	/// One cluster of the cache file: which slow cluster it holds, whether it still has to be
	/// written back, and when it was last used. Its 64-byte record in the cache header is written
	/// from these values.
	/// </summary>
	public sealed class CacheEntry
	{
		public CacheEntry(long cacheCluster)
		{
			this.CacheCluster = cacheCluster;
		}

		public long CacheCluster { get; }
		/// <summary>
		/// Negative for a free slot; Int64.MinValue for a slot of the header itself.
		/// </summary>
		public long SlowCluster { get; set; }
		public bool IsDirty { get; set; }
		public DateTime LastAccess { get; set; }
		/// <summary>
		/// The entry's place in the heap that holds it, passed by reference when it is added.
		/// </summary>
		public IPriorityQueueHandle<CacheEntry> Handle;

		public bool IsReserved => this.SlowCluster == Int64.MinValue;

		/// <summary>
		/// The copy keeps the handle, so it can replace the original in its heap.
		/// </summary>
		public CacheEntry Clone() => (CacheEntry)this.MemberwiseClone();

		public override string ToString() => FormattableString.Invariant(
			$"cache cluster {this.CacheCluster:X}, slow cluster {this.SlowCluster:X}, {(this.IsDirty ? "dirty" : "clean")}, last access {this.LastAccess:o}");
	}

	/// <summary>
	/// Orders entries by last access, the oldest first.
	/// </summary>
	public sealed class CacheEntryLastAccessComparer : IComparer<CacheEntry>
	{
		public static readonly CacheEntryLastAccessComparer Instance = new CacheEntryLastAccessComparer();

		public int Compare(CacheEntry x, CacheEntry y) => x.LastAccess.CompareTo(y.LastAccess);
	}
}
