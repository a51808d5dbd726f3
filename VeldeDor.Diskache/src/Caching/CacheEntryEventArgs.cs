/*
 * Event data for cache events, carrying an entry and its key.
 */
using System;

namespace VeldeDor.Diskache.Caching
{
    public class CacheEntryEventArgs<TKey, TValue> : EventArgs
    {
        public ICacheEntry<TValue> Entry { get; set; }
        public TKey Key { get; set; }
    }
}
