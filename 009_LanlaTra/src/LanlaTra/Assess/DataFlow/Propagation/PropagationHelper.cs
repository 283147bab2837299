/*
 * Holds the shared cap on events per trace and a check that every previous trace is still below
 * it.
 */
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Propagation
{
    public static class PropagationHelper
    {
        public static readonly int EventLimit = 100;

        public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
        {
            for (var i = 0; i < previousTraces.Count; i++)
            {
                // A trace with exactly 100 events already fails the check; an empty list returns
                // true.
                if (previousTraces[i].Events.Count >= EventLimit)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
