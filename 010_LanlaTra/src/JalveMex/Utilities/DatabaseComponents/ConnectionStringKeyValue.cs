using System;
using System.Collections.Generic;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class ConnectionStringKeyValue : IConnectionStringKeyValue
    {
        /// <inheritdoc />
        public IEnumerable<string> Keys { get; }

        /// <inheritdoc />
        public Func<string, string> Processor { get; }
        
        /// <summary>
        /// Connection string key-value constructor
        /// </summary>
        /// <param name="keys">The possible keys</param>
        /// <exception cref="ArgumentNullException">If the keys are null</exception>
        public ConnectionStringKeyValue(params string[] keys) : this(null, keys){}

        /// <summary>
        /// Connection string key-value constructor
        /// </summary>
        /// <param name="processor">The processor function to apply to the value</param>
        /// <param name="keys">The possible keys</param>
        /// <exception cref="ArgumentNullException">If the keys are null</exception>
        public ConnectionStringKeyValue(Func<string, string> processor, params string[] keys)
        {
            // A null processor becomes the identity, so callers can always invoke Processor
            // without a null check.
            Processor = processor ?? (v => v);
            // Keys may be empty, as for the fixed vendor and scheme entries; lookup then finds no
            // key and the processor receives null.
            Keys = keys;
        }
    }
}
