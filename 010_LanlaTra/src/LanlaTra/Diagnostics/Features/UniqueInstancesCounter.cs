/*
 * Counts distinct keys, using the dictionary only as a set. TryAdd succeeds once per key under the
 * given comparer, and only then is the count incremented and LastChanged stamped. With
 * OrdinalIgnoreCase, "Db1" followed by "DB1" leaves the count at 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace LanlaTra.Diagnostics.Features
{
    public class UniqueInstancesCounter<TKey>
    {
        private readonly ConcurrentDictionary<TKey, bool> _dictionary;

        private int _count;

        public int Count => _count;

        public DateTimeOffset? LastChanged { get; private set; }

        public UniqueInstancesCounter()
        {
            _dictionary = new ConcurrentDictionary<TKey, bool>();
        }

        public UniqueInstancesCounter(IEqualityComparer<TKey> comparer)
        {
            _dictionary = new ConcurrentDictionary<TKey, bool>(comparer);
        }

        public void IncrementIfUnique(TKey key)
        {
            if (_dictionary.TryAdd(key, true))
            {
                Interlocked.Increment(ref _count);
                LastChanged = DateTimeOffset.Now;
            }
        }
    }
}
