using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DalteNo.Utilities.Caching
{
    /// <summary>
    /// A thread-safe cache wrapper.
    /// </summary>
    public class ThreadSafeCache<TKey, TValue>
    {
        private readonly ICache<TKey, TValue> _cache;
        /// <summary>
        /// SpinLock is a mutable struct, so this field must stay non-readonly and never be copied;
        /// a copy would lock its own state and exclude no one.
        /// </summary>
        private SpinLock _lock;

        /// <summary>
        /// No null check is made here; a null cache fails on the first call.
        /// </summary>
        public ThreadSafeCache(ICache<TKey, TValue> cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// Returns a list of keys.
        /// </summary>
        public IReadOnlyCollection<TKey> GetKeys()
        {
            var acquired = false;
            try
            {
                _lock.Enter(ref acquired);
                // ToList copies the keys under the lock so the caller can enumerate them after
                // release while other threads change the cache.
                return _cache.GetKeys().ToList();
            }
            finally
            {
                // The flag is set only once Enter succeeds, so an exception before the lock is
                // taken does not reach Exit on an unowned lock.
                if (acquired) _lock.Exit();
            }
        }

        /// <summary>
        /// Adds an item to the cache if the key doesn't yet exist.
        /// </summary>
        public bool TryAdd(TKey key, TValue item)
        {
            var acquired = false;
            try
            {
                _lock.Enter(ref acquired);
                if (_cache.Contains(key)) return false;
                _cache.Add(key, item);
                return true;
            }
            finally
            {
                if (acquired) _lock.Exit();
            }
        }

        /// <summary>
        /// Gets an item from the cache. If the key doesn't exist, adds the item to the cache.
        /// </summary>
        /// <returns>The cached item</returns>
        public TValue GetOrAdd(TKey key, TValue item)
        {
            var acquired = false;
            try
            {
                _lock.Enter(ref acquired);
                // Contains and Get run in one critical section, so no other thread can add this
                // key between the check and the add.
                if (_cache.Contains(key)) return _cache.Get(key);
                _cache.Add(key, item);
                return item;
            }
            finally
            {
                if (acquired) _lock.Exit();
            }
        }
        
        /// <summary>
        /// Gets an item from the cache. If the key doesn't exist, create a new item with the given itemFactory function and cache it.
        /// </summary>
        /// <param name="itemFactory">The factory function called if the key doesn't exist</param>
        /// <returns>The cached item</returns>
        public TValue GetOrAdd(TKey key, Func<TKey, TValue> itemFactory)
        {
            var acquired = false;
            try
            {
                _lock.Enter(ref acquired);
                if (_cache.Contains(key)) return _cache.Get(key);
                // The factory runs while the spin lock is held, so other callers spin for its
                // whole duration. It must not call back into this cache, since SpinLock is not
                // reentrant.
                var item = itemFactory(key);
                _cache.Add(key, item);
                return item;
            }
            finally
            {
                if (acquired) _lock.Exit();
            }
        }

        /// <summary>
        /// Returns true if the key exists in the cache.
        /// </summary>
        public bool Contains(TKey key)
        {
            var acquired = false;
            try
            {
                _lock.Enter(ref acquired);
                return _cache.Contains(key);
            }
            finally
            {
                if (acquired) _lock.Exit();
            }
        }
    }
}
