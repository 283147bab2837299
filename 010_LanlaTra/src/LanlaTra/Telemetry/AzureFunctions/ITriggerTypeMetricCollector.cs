using System.Collections.Generic;

namespace LanlaTra.Telemetry.AzureFunctions
{
    /// <summary>
    /// Aggregates trigger type metrics for Azure Functions for <see cref="LanlaTra.Telemetry.Data.Getters.IAzureFunctionsTriggerTypeGetter"/>
    /// </summary>
    public interface ITriggerTypeMetricCollector
    {
        /// <summary>
        /// Add a trigger type to the aggregation
        /// </summary>
        void Add(string triggerTypeName);

        /// <summary>
        /// Clears the internal state
        /// </summary>
        void Clear();

        /// <summary>
        /// Returns a dictionary of trigger types and the amount of times each type has been used
        /// </summary>
        IReadOnlyDictionary<string, int> Aggregate { get; }
    }
}
