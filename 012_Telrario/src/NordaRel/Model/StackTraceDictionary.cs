namespace NordaRel.Model
{
    using System.Collections.Concurrent;
    using LanlaTra.Model.Trace;

    /// <summary>
    /// The stacktrace dictionary
    /// </summary>
    public class StackTraceDictionary : IStackTraceDictionary
    {
        /// <summary>
        /// Concurrent dictionary use to store cached stacktraces
        /// </summary>
        private ConcurrentDictionary<long, string[]> _concurrentDictionary;

        /// <summary>
        /// Initializes a new instance of the <see cref="StackTraceDictionary"/> class.
        /// </summary>
        public StackTraceDictionary()
        {
            // Keys are stack hashes; the first value added for a key is kept.
            this._concurrentDictionary = new ConcurrentDictionary<long, string[]>();
        }

        /// <inheritdoc/>
        public void ClearCache()
        {
            // Clearing swaps in a new dictionary instead of clearing the old one, so a caller
            // still using the old one is unaffected. The field is not volatile, so another thread
            // may briefly still see the old map.
            this._concurrentDictionary = new ConcurrentDictionary<long, string[]>();
        }

        /// <inheritdoc/>
        public bool TryAdd(long key, string[] value)
        {
            return this._concurrentDictionary.TryAdd(key, value);
        }

        /// <inheritdoc/>
        public bool TryGetValue(long key, out string[] value)
        {
            return this._concurrentDictionary.TryGetValue(key, out value);
        }
    }
}
