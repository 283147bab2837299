/*
 * Simplest single-target creator: it asks the trace builder for a trace under the rule and tag
 * command. When one is built, it wraps the trace with the target in an update plan; otherwise it
 * returns null, and it never touches events or input sources.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class NormalTraceCreator : SingleTargetTraceCreator
    {
        public NormalTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder) :
            base(rule, tagCommand, traceBuilder)
        {
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (trace is null)
            {
                return null;
            }

            return new TraceUpdatePlan(target, trace);
        }
    }
}
