/*
 * Builds a propagation trace for copying one NameValueCollection into another and gives the newest
 * event the source type of the event before it.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    /// <summary>
    /// Trace creator for NVC copying to NVC.
    /// </summary>
    public class NvcCopyNvcTraceCreator : SingleTargetTraceCreator
    {
        public NvcCopyNvcTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
            : base(rule, tagCommand, traceBuilder)
        {
        }

        /// <inheritdoc />
        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            if (TraceBuilder.Create(Rule, ref context, tracking, TagCommand) is { } trace
                && trace.GetEventsSnapshot() is { Count: >= 2 } events)
            {
                // Index ^2 is valid only because the pattern requires at least two events; with
                // one event or no trace, null is returned and the target gets no plan.
                trace.TopEvent.InputOriginSourceType = events[^2].InputOriginSourceType;
                return new TraceUpdatePlan(target, trace);
            }
            return null;
        }
    }
}
