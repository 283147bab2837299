/*
 * Turns a matched propagation into an update plan with no extra handling: the builder makes the
 * trace from the rule, context, tracking state and tag command, and the plan pairs that trace with
 * the target. A null trace yields no plan.
 */
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Policy;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class NormalTraceCreator : SingleTargetTraceCreator
    {

        public NormalTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
            : base(rule, tagCommand, traceBuilder)
        {
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace is null) return null;

            return new TraceUpdatePlan(target, trace);
        }
    }
}
