using System.Collections.Generic;

namespace DalteNo.Utilities.Caching
{
    /// <summary>
    /// Acts as an interface for cache implementations 
    /// Allows for easy swapping out of the Lru Cache for other cache types
    /// (use of LRU cache creates a new dependency on this kind of cache)
    /// </summary>
    /// <typeparam name="TKey">type of the key</typeparam>
    /// <typeparam name="TValue">type of the value</typeparam>
    public interface ICache<TKey, TValue>
    {
        /// <summary>
        /// Get the keys of each entry in the cache
        /// </summary>
        /// <returns>the keys</returns>
        IEnumerable<TKey> GetKeys();

        /// <summary>
        /// Add an entry to the cache
        /// </summary>
        /// <param name="key">the key</param>
        /// <param name="item">the value</param>
        void Add(TKey key, TValue item);

        /// <summary>
        /// Remove an entry from the cache
        /// </summary>
        /// <param name="key">the key</param>
        TValue Remove(TKey key);
        
        /// <summary>
        /// Gets an entry from the cache
        /// </summary>
        /// <param name="key">the key</param>
        TValue Get(TKey key);

        /// <summary>
        /// Gets value of whether the cache contains key
        /// </summary>
        bool Contains(TKey key);
    }
}
