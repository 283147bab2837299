/*
 * Caches lists of strings under long keys in a concurrent dictionary, so it can be used across
 * threads; each key keeps its first value, and ClearCache drops every entry at once.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    public class StackTraceDictionary : IStackTraceDictionary
    {
        private ConcurrentDictionary<long, IReadOnlyList<string>> _concurrentDictionary;

        public StackTraceDictionary()
        {
            _concurrentDictionary = new ConcurrentDictionary<long, IReadOnlyList<string>>();
        }

        public void ClearCache()
        {
            // Swaps in a new empty dictionary instead of clearing the old one, so lookups after
            // the swap see no earlier entries.
            _concurrentDictionary = new ConcurrentDictionary<long, IReadOnlyList<string>>();
        }

        public bool TryAdd(long key, IReadOnlyList<string> value)
        {
            // Returns false and keeps the stored list when the key already exists.
            return _concurrentDictionary.TryAdd(key, value);
        }

        public bool TryGetValue(long key, out IReadOnlyList<string> value)
        {
            return _concurrentDictionary.TryGetValue(key, out value);
        }
    }
}
