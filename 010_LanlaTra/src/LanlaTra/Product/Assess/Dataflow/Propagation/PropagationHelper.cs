/*
 * Reports whether every trace in a list is still below a fixed cap of 100 events per trace.
 */
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    public static class PropagationHelper
    {
        public static readonly int EventLimit = 100;

        /// <summary>
        /// Returns true for an empty list, and returns false as soon as any trace has 100 or more
        /// events.
        /// </summary>
        public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
        {
            for (int i = 0; i < previousTraces.Count; i++)
            {
                if (previousTraces[i].EventsCount >= EventLimit)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
