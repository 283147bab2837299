using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class NvcCopyNvcTraceCreator: SingleTargetTraceCreator
    {
        public NvcCopyNvcTraceCreator(
            PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder) : base(rule, tagCommand, traceBuilder)  { }

        /// <summary>
        /// For a collection copied from another, the new event takes its input origin type from the
        /// parent event. The source name is not set here.
        /// </summary>
        public override TraceUpdatePlan Create(
            ref DataFlowContext context,
            TrackingContext tracking,
            object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace is null)
            {
                return null;
            }

            // If the AssessEvents on the trace has a length of less than 2, the parent trace is not
            // present, and nothing should be done.
            var traceTopTwoEvents = trace.GetEventsSnapshot();
            if (traceTopTwoEvents.Count < 2)
            {
                return null;
            }

            // Check the related trace to get the input source type
            var parentTraceEvent = traceTopTwoEvents[traceTopTwoEvents.Count - 2];
            // Without this the copied collection's event would lose which kind of input it came
            // from.
            trace.TopEvent.InputOriginSourceType = parentTraceEvent.InputOriginSourceType;

            return new TraceUpdatePlan(target, trace);
        }
    }
}
