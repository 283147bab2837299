using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// This condition skips if there are too many events in the trace.
    /// </summary>
    public class EventLimitReached : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Propagation is cancelled when there is no previous trace to extend or when the limit
            // is reached.
            if (previousTraces.Count == 0 || !PropagationHelper.DoPreviousTracesHaveLessThanEventLimit(previousTraces))
            {
                return true;
            }

            return false;
        }
    }
}
