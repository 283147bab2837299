using System.Collections.Generic;

namespace LanlaTra.Telemetry.AzureFunctions
{
    /// <summary>
    /// Counts occurrences of each trigger type name until Clear is called.
    /// </summary>
    public class TriggerTypeMetricCollector : ITriggerTypeMetricCollector
    {
        private readonly Dictionary<string, int> _triggerTypeAggregate = new Dictionary<string, int>();

        // intentionally not thread safe
        public IReadOnlyDictionary<string, int> Aggregate => _triggerTypeAggregate;

        /// <summary>
        /// Clears the aggregate
        /// </summary>
        public void Clear()
        {
            _triggerTypeAggregate.Clear();
        }

        /// <summary>
        /// Adds a new type to the aggregated collection
        /// </summary>
        /// <param name="triggerTypeName">The trrigger type</param>
        public void Add(string triggerTypeName)
        {
            // The first occurrence stores 1 and each repeat adds 1, so "http", "http", "timer"
            // gives http=2, timer=1. A null name throws, since Dictionary keys cannot be null.
            if (_triggerTypeAggregate.TryGetValue(triggerTypeName, out int count))
            {
                _triggerTypeAggregate[triggerTypeName] = count + 1;
            }
            else
            {
                _triggerTypeAggregate[triggerTypeName] = 1;
            }
        }
    }
}
