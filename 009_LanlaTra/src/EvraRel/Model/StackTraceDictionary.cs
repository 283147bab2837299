namespace EvraRel.Model
{
    using LanlaTra.Model.Trace;
    using System.Collections.Concurrent;

    /// <summary>
    /// Cache of stack traces for the whole web app, keyed by stack trace hash, and safe to use from
    /// several threads at once.
    /// </summary>
    public class StackTraceDictionary : IStackTraceDictionary
    {
        private ConcurrentDictionary<long, string[]> _concurrentDictionary;

        public StackTraceDictionary()
        {
            _concurrentDictionary = new ConcurrentDictionary<long, string[]>();
        }

        /// <summary>
        /// Resets the webapp level cached stack dictionary
        /// </summary>
        public void ClearCache()
        {
            // Swaps in a new dictionary rather than clearing the old one, so callers still holding
            // the old instance keep it unchanged.
            _concurrentDictionary = new ConcurrentDictionary<long, string[]>();
        }

        /// <summary>
        /// Adds values to the webapp level stack dictionary
        /// </summary>
        /// <param name="key"> The stacktrace application hash</param>
        /// <param name="value">The stacktrace</param>
        /// <returns>If the value was successfully added</returns>
        public bool TryAdd(long key, string[] value)
        {
            // Returns false and keeps the existing entry when the key is already present; the
            // first value stored for a hash wins.
            return this._concurrentDictionary.TryAdd(key, value);
        }

        /// <summary>
        /// Tries to get the value in the stackdictionary
        /// </summary>
        /// <param name="key">The stacktrace application hash</param>
        /// <param name="value">The stacktrace string value</param>
        /// <returns>Was the value retrieved</returns>
        public bool TryGetValue(long key, out string[] value)
        {
            return _concurrentDictionary.TryGetValue(key, out value);
        }
    }
}
