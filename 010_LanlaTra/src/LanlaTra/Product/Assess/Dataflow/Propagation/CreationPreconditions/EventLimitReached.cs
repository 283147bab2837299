/*
 * Cancels a propagation unless there is at least one previous trace and PropagationHelper reports
 * those traces as under the event limit; an empty list always cancels.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class EventLimitReached : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (previousTraces.Count != 0 && PropagationHelper.DoPreviousTracesHaveLessThanEventLimit(previousTraces))
                return false;

            return true;
        }
    }
}
