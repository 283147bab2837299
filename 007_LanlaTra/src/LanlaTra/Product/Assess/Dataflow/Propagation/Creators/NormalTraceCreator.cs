using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Wraps the builder's trace in an update plan without adjusting any events.
    /// </summary>
    public class NormalTraceCreator : SingleTargetTraceCreator
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">The DataFlow rule to pass to the trace builder</param>
        /// <param name="tagCommand">The Tag Command to pass to the trace builder</param>
        /// <param name="traceBuilder">The trace builder instance</param>
        public NormalTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
            : base (rule, tagCommand, traceBuilder)
        {
        }

        public override TraceUpdatePlan Create(
            ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var newTrace = TraceBuilder.Create(
                Rule, ref context, tracking, TagCommand);

            // When the builder produces no trace, this returns null so that no update is planned.
            if (newTrace is null)
            {
                return null;
            }

            return new TraceUpdatePlan(target, newTrace);
        }
    }
}
