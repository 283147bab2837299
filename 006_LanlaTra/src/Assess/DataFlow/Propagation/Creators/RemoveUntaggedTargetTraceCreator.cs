/*
 * Trace creator that also forgets the target when the new call produces no trace. The target's
 * TraceMap entry is removed, so stale tracking from earlier calls does not stay attached to it.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class RemoveUntaggedTargetTraceCreator : SingleTargetTraceCreator
    {
        private readonly IAssessContext _assessContext;

        public RemoveUntaggedTargetTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder
            , IAssessContext assessContext) : base(rule, tagCommand, traceBuilder)
        {
            _assessContext = assessContext;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var newTrace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            if (newTrace == null)
            {
                // Removal happens on every null result, whether the cause was missing tags or no
                // earlier traces.
                _assessContext.TraceMap.Remove(target);
                return null;
            }

            return new TraceUpdatePlan(target, newTrace);
        }
    }
}
