/*
 * Creates a trace for copying one collection into another. It carries the input origin source type
 * from the source collection's event onto the new top event. The name is not set, only the type.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// The SourceType must be propagated from the NVC source -> target
    /// </summary>
    public class NvcCopyNvcTraceCreator : SingleTargetTraceCreator
    {
        public NvcCopyNvcTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder) 
            : base(rule, tagCommand, traceBuilder)
        {
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace == null)
            {
                return null;
            }
            // The second-to-last event is read below, so a trace with fewer than two events yields
            // no plan.
            if (trace.Events.Count < 2)
            {
                return null;
            }

            // The event before the top one is taken as the source collection's event.
            var event1 = trace.Events[trace.Events.Count - 2];

            // Propagate the source type to the new trace
            var top = trace.TopEvent;
            // Only the source type is copied; InputOriginSourceName on the top event is left as
            // built.
            top.InputOriginSourceType = event1.InputOriginSourceType;

            return new TraceUpdatePlan(target, trace);
        }
    }
}
