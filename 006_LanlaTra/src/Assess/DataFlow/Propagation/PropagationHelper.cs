/*
 * Holds the per-trace event cap shared by propagation and a check that every previous trace is
 * still below it. An empty list passes, while a single trace at 100 or more events fails the whole
 * check.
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
                var previousTrace = previousTraces[i];
                if (previousTrace.Events.Count >= EventLimit)
                {
                    return false; // trace will end up as truncated. no need to propagate
                }
            }
            return true;
        }
    }
}
