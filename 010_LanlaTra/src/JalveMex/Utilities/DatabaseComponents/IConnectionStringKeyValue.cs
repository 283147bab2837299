using System;
using System.Collections.Generic;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <summary>
    /// One field of a database connection string: the keys it may stand under, and the processor
    /// that turns the found value (null when no key is present) into the field's value.
    /// </summary>
    public interface IConnectionStringKeyValue
    {
        /// <summary>The possible keys, tried in order.</summary>
        IEnumerable<string> Keys { get; }

        /// <summary>The processor applied to the value.</summary>
        Func<string, string> Processor { get; }
    }
}
