using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Common.Models;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Instrumentation.Propagators;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Builds a trace for a NameValueCollection copy. The only change is to carry the input origin
    /// type up to the top event, which preserves the source classification across the copy.
    /// </summary>
    public class NvcCopyNvcTraceCreator : SingleTargetTraceCreator
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">The PropagatorRule to pass to the trace builder</param>
        /// <param name="tagCommand">The Tag Command to pass to the trace builder</param>
        /// <param name="traceBuilder">The trace builder instance</param>
        public NvcCopyNvcTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
            : base (rule, tagCommand, traceBuilder)
        {
        }

        /// <summary>
        /// Create a new trace for the correct targetId and targetHash from the source trace
        /// </summary>
        /// <param name="context">The DataFlow context</param>
        /// <param name="tracking">The trace tracking info to pass to the trace builder</param>
        /// <param name="target">The target to pass to the trace builder</param>
        /// <returns>A trace update plan with the new trace</returns>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // Get new trace.
            var newTrace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            AssessTrace curTrace = newTrace;

            if (curTrace is null)
            {
                return null;
            }

            IReadOnlyList<AssessEvent> events = curTrace.GetEventsSnapshot();
            // Fewer than two events leaves no prior event to copy the origin from, so no plan is
            // produced.
            if (events.Count < 2)
            {
                return null;
            }

            // The second-to-last event is the one directly below the top event. Its origin type is
            // what gets propagated.
            AssessEvent lastEvent = events[events.Count - 2];
            // Only the type is copied. The source name is left unchanged because a copy has no
            // single key.
            curTrace.TopEvent.InputOriginSourceType = lastEvent.InputOriginSourceType;

            // Create the updateplan.
            return new TraceUpdatePlan(target, curTrace);
        }
    }
}
