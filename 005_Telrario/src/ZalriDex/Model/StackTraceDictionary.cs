/*
 * Thread-safe cache of stack traces, stored as string arrays under a long key and backed by a
 * ConcurrentDictionary.
 */
using System.Collections.Concurrent;
using LanlaTra.Model.Trace;

namespace ZalriDex.Model
{
    public class StackTraceDictionary : IStackTraceDictionary
    {
        private ConcurrentDictionary<long, string[]> _concurrentDictionary;

        public StackTraceDictionary()
        {
            _concurrentDictionary = new ConcurrentDictionary<long, string[]>();
        }

        public void ClearCache()
        {
            // Swaps in a new empty dictionary instead of clearing the old one in place.
            _concurrentDictionary = new ConcurrentDictionary<long, string[]>();
        }

        /// <summary>
        /// Keeps the first value for a key: a duplicate key returns false and leaves the stored
        /// array unchanged.
        /// </summary>
        public bool TryAdd(long key, string[] value)
        {
            return _concurrentDictionary.TryAdd(key, value);
        }

        public bool TryGetValue(long key, out string[] value)
        {
            return _concurrentDictionary.TryGetValue(key, out value);
        }
    }
}
