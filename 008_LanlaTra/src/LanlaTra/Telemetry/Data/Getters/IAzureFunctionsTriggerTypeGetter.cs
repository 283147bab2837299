/*
 * Aggregates trigger types into a read-only map from string to string.
 */
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Data.Getters
{
    public interface IAzureFunctionsTriggerTypeGetter
    {
        IReadOnlyDictionary<string, string> AggregateTriggerTypes();
    }
}
