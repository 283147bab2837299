/*
 * Generic keyed store: Add inserts, Get reads, Contains checks, and Remove deletes and returns the
 * removed value.
 */
using System.Collections.Generic;

namespace DalteNo.Utilities.Caching
{
    public interface ICache<TKey, TValue>
    {
        IEnumerable<TKey> GetKeys();

        void Add(TKey key, TValue item);

        TValue Remove(TKey key);

        TValue Get(TKey key);

        bool Contains(TKey key);
    }
}
