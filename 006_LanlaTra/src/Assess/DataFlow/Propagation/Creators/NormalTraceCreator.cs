/*
 * Plain trace creator that passes the trace builder's result straight into an update plan for the
 * target, with no extra changes to the events.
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
    public class NormalTraceCreator : SingleTargetTraceCreator
    {
        public NormalTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder) : base(rule, tagCommand, traceBuilder)
        {
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var newTrace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            // A null trace means the builder found no tags or no earlier traces, so nothing is
            // planned for the target.
            if (newTrace == null)
            {
                return null;
            }

            return new TraceUpdatePlan(target, newTrace);
        }
    }
}
