using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    /// <summary>
    /// Utility methods for checking propagation for fail-safe conditions.
    /// </summary>
    public static class PropagationHelper
    {
        /// <summary>
        /// The counting limit of events per trace
        /// </summary>
        public static readonly int EventLimit = 100;

        /// <summary>
        /// Compares the propagation count on the given traces compared to a static maximum.
        /// </summary>
        public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
        {
            // Stops at the first trace whose count has reached the limit. A trace with exactly 100
            // events already fails, and an empty list passes.
            for (int index = 0; index < previousTraces.Count; ++index)
            {
                if (previousTraces[index].EventsCount >= EventLimit)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
