/*
 * Creates a trace update by leaving all the work to the trace builder and, when it returns a
 * trace, pairing that trace with the target; no events are edited.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    /// <summary>
    /// Trace creator for trace operations which are simple additions to a trace map tree path.
    /// </summary>
    public class NormalTraceCreator : SingleTargetTraceCreator
    {
        /// <inheritdoc />
        public NormalTraceCreator(DataflowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
            : base(rule, tagCommand, traceBuilder)
        {
        }

        /// <inheritdoc />
        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            // A null from the builder means nothing to propagate, so null is returned rather than
            // an empty plan.
            return TraceBuilder.Create(Rule, ref context, tracking, TagCommand) is { } trace
                ? new TraceUpdatePlan(target, trace)
                : null;
        }
    }
}
