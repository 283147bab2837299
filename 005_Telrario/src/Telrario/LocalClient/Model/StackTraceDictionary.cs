using System.Collections.Concurrent;
using LanlaTra.Model.Trace;

namespace Telrario.LocalClient.Model
{
    /// <summary>
    /// wraps a simple dictionary
    /// </summary>
    public class StackTraceDictionary : IStackTraceDictionary
    {
        private ConcurrentDictionary<long, string[]> _concurrentDictionary;
        public StackTraceDictionary()
        {
            // Keys are longs mapped to the frames of a stack trace.
            _concurrentDictionary = new ConcurrentDictionary<long, string[]>();
        }

        public void ClearCache()
        {
            // the idea here is that in the local client we don't want this growing forever,
            // the management is far less complex.
            _concurrentDictionary = new ConcurrentDictionary<long, string[]>();

        }

        public bool TryAdd(long key, string[] value)
        {
            // Returns false and keeps the first value when the key is already present.
            return _concurrentDictionary.TryAdd(key, value);
        }

        public bool TryGetValue(long key, out string[] value)
        {
            return _concurrentDictionary.TryGetValue(key, out value);
        }
    }
}
