using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    ///  You cannot create a valid trace (one that will be reported), if
    ///  we already reached the max event limit. This check is cheap, so do it before all the others.
    /// </summary>
    public class EventLimitReached : IBeforeCreateTraceCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // With no previous traces there is nothing to propagate from, so an empty list cancels
            // propagation outright.
            if (previousTraces.Count == 0) return true;

            // Cancels once the previous traces no longer stay under the event limit.
            return !PropagationHelper.DoPreviousTracesHaveLessThanEventLimit(previousTraces);
        }
    }
}
