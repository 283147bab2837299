using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Trace Creator that is used in most cases.
    ///
    /// Creates the most basic set of traces:
    ///       LookupNodeEvent  ->   TagEvent
    /// </summary>
    public class NormalTraceCreator : SingleTargetTraceCreator
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">the triggering rule</param>
        /// <param name="tagCommand">the tag command to execute</param>
        /// <param name="traceBuilder">the basic event/trace instance builder</param>
        public NormalTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder) : base(rule, tagCommand, traceBuilder)
        {
        }

        /// <summary>
        /// Creates the standard traces that anchor every propagation.
        /// </summary>
        /// <seealso cref="LanlaTra.Assess.DataFlow.Propagation.Creators.SingleTargetTraceCreator.Create" />
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // A null trace means nothing to record, so no update plan is returned.
            var trace = this.TraceBuilder.Create(this.Rule, ref context, tracking, this.TagCommand);
            if (trace is null)
            {
                return null;
            }

            // The plan pairs the trace with the target; applying it is left to the plan's
            // consumer.
            return new TraceUpdatePlan(target, trace);
        }
    }
}
