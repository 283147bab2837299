using LanlaTra.Model.Trace;
using System.Collections.Concurrent;

namespace Telrario.LocalClient.Model
{
    /// <summary>
    /// A concurrent dictionary that caches dictionaries of stack traces with their
    /// corresponding StackTraceIDs.
    /// 
    /// This is cached after the first successful communication to team server for each runtime so that in the future
    /// team server does not need to know of the stack traces in order to resolve them.
    /// </summary>
    public class StackTraceDictionary : IStackTraceDictionary
    {
        /// <summary>
        /// The cache is not readonly, so ClearCache can swap in an empty one.
        /// </summary>
        private ConcurrentDictionary<long, string[]> cache;

        public StackTraceDictionary()
        {
            cache = new ConcurrentDictionary<long, string[]>();
        }

        public void ClearCache()
        {
            // This swaps in a new map instead of clearing in place. Readers already holding the
            // old map finish against it.
            cache = new ConcurrentDictionary<long, string[]>();
        }

        public bool TryAdd(long key, string[] value)
        {
            // It returns false when the key is already present, and the first value stays.
            return cache.TryAdd(key, value);
        }

        public bool TryGetValue(long key, out string[] value)
        {
            return cache.TryGetValue(key, out value);
        }
    }
}
