/*
 * Reports whether every trace in a list still holds fewer events than a fixed cap of 100.
 */
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation
{
    public static class PropagationHelper
    {
        public static readonly int EventLimit = 100;

        /// <summary>
        /// An empty list returns true. For counts 3 and 99 it returns true, but for 3 and 100 it
        /// returns false at the second trace, without checking the rest.
        /// </summary>
        public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
        {
            for (var i = 0; i < previousTraces.Count; i++)
            {
                var previousTrace = previousTraces[i];
                if (previousTrace.EventsCount >= EventLimit)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
