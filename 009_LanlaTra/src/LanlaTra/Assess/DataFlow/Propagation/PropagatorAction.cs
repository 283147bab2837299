/*
 * Runs one propagation rule when its call is observed: it picks the target, checks a pre-lookup
 * cancel condition, finds traces on the rule's sources, checks a pre-creation condition, builds an
 * update plan and hands it to the updater. Each stage is a strategy supplied at construction, and
 * any stage can end the run early, in which case the trace map is not touched.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation
{
    public class PropagatorAction : IDataFlowAction
    {
        private readonly DataFlowRule rule;
        private readonly SelectTargetDelegate selectTarget;
        private readonly IBeforeTraceLookupCondition beforeCondition;
        private readonly ITraceLookup traceLookup;
        private readonly IBeforeCreateTraceCondition beforeCreateTrace;
        private readonly ITraceCreator traceCreator;
        private readonly IPropagatorTraceMapUpdater traceMapUpdater;

        public PropagatorAction(DataFlowRule rule, 
            SelectTargetDelegate selectTarget, 
            IBeforeTraceLookupCondition beforeCondition, 
            ITraceLookup traceLookup, 
            IBeforeCreateTraceCondition beforeCreateTrace, 
            ITraceCreator traceCreator, 
            IPropagatorTraceMapUpdater traceMapUpdater)
        {
            this.rule = rule;
            this.selectTarget = selectTarget;
            this.beforeCondition = beforeCondition;
            this.traceLookup = traceLookup;
            this.beforeCreateTrace = beforeCreateTrace;
            this.traceCreator = traceCreator;
            this.traceMapUpdater = traceMapUpdater;
        }

        public void Execute(ref DataFlowContext context)
        {
            // The target is selected first because both cancel conditions and the creator receive
            // it.
            var targetOfAction = selectTarget(ref context);
            if (beforeCondition.ShouldCancelPropagation(ref context, targetOfAction))
            {
                return;
            }
            // The lookup only runs once the first condition has let the call through.
            var previousTracking = traceLookup.GetPreviousTraces(ref context, rule.Sources);
            // Null is the lookups' signal that no source had a trace; HasPreviousTraces covers a
            // context with nothing in it.
            if (previousTracking == null || previousTracking.HasPreviousTraces == false)
            {
                return;
            }
            if (beforeCreateTrace.ShouldCancelPropagation(ref context, targetOfAction, previousTracking.PreviousTraces))
            {
                return;
            }
            var plan = traceCreator.Create(ref context, previousTracking, targetOfAction);
            // Null or an update-less plan means the creator produced nothing to record, so the
            // updater is not called.
            if (plan == null || plan.HasUpdate == false)
            {
                return;
            }
            // Within this method this is the only step that writes to the trace map.
            traceMapUpdater.UpdateTraceMap(plan);
        }
    }
}
