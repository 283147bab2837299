/*
 * Cancels propagation when there are no previous traces, or when PropagationHelper reports that
 * they are no longer under the event limit.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class EventLimitReached : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            // An empty list cancels at once, so the helper only ever sees at least one trace.
            if (previousTraces.Count == 0)
            {
                return true;
            }

            return !PropagationHelper.DoPreviousTracesHaveLessThanEventLimit(previousTraces);
        }
    }
}
