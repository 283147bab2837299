using System.Collections.Generic;

namespace LanlaTra.Telemetry.Data.Getters
{
    /// <summary>
    /// Returns the types of triggers that have been used 
    /// in Telrario instrumented code for Azure Functions
    /// </summary>
    public interface IAzureFunctionsTriggerTypeGetter
    {
        /// <summary>
        /// Returns a dictionary of trigger types and the amount of times each type has been used
        /// </summary>
        IReadOnlyDictionary<string, string> AggregateTriggerTypes();
    }
}
