/*
 * Contracts for a keyed cache with lookup, insert, discard and a fixed capacity, raising
 * Discarding with the entry and key.
 */
using System;

namespace VeldeDor.Diskache.Caching
{
    public interface ICacheEntry<T>
    {
        T Value { get; set; }
    }

    public interface ICache<TKey, TValue>
    {
        ICacheEntry<TValue> TryGet(TKey key);
        ICacheEntry<TValue> Put(TKey key, TValue value);
        ICacheEntry<TValue> Discard(TKey key);

        int Capacity { get; }

        event EventHandler<CacheEntryEventArgs<TKey, TValue>> Discarding;
    }
}
