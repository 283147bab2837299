/*
 * Runs one propagation rule when its hooked method fires, passing data through a fixed pipeline.
 * It chooses the target object, runs a precondition and looks up the traces of the rule's sources.
 * It then runs a second condition against those traces, builds an update plan and applies it to
 * the trace map. Any stage can end the call early, and later stages work only with what earlier
 * ones produced. The factory builds every stage from a single PropagatorRule, so each kind of rule
 * gets its own mix of lookup, creator and updater.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation
{
    public class PropagatorAction : IDataFlowAction
    {
        private readonly DataFlowRule _rule;
        private readonly SelectTargetDelegate _selectTarget;
        private readonly IBeforeTraceLookupCondition _beforeLookupCondition;
        private readonly ITraceLookup _traceLookup;
        private readonly IBeforeCreateTraceCondition _createTraceCondition;
        private readonly ITraceCreator _traceCreator;
        private readonly IPropagatorTraceMapUpdater _traceMapUpdater;

        public PropagatorAction(
            DataFlowRule rule, 
            SelectTargetDelegate selectTarget,
            IBeforeTraceLookupCondition beforeCondition,
            ITraceLookup traceLookup,
            IBeforeCreateTraceCondition beforeCreateTrace, 
            ITraceCreator traceCreator,
            IPropagatorTraceMapUpdater traceMapUpdater)
        {
            _rule = rule;
            _selectTarget = selectTarget;
            _beforeLookupCondition = beforeCondition;
            _traceLookup = traceLookup;
            _createTraceCondition = beforeCreateTrace;
            _traceCreator = traceCreator;
            _traceMapUpdater = traceMapUpdater;
        }

        public void Execute(ref DataFlowContext context)
        {
            // The target is chosen first because both conditions and the creator receive it.
            var target = _selectTarget(ref context);
            if (_beforeLookupCondition.ShouldCancelPropagation(ref context, target))
            {
                return;
            }
            
            // The lookup runs only after the first condition passes, so cancelled calls never read
            // the trace map.
            var trackingContext = _traceLookup.GetPreviousTraces(ref context, _rule.Sources);
            // Null and an empty tracking context both mean no source was tracked, so there is
            // nothing to carry forward.
            if (trackingContext == null || trackingContext.HasPreviousTraces == false)
            {
                return;
            }

            if (_createTraceCondition.ShouldCancelPropagation(ref context, target, trackingContext.PreviousTraces))
            {
                return;
            }

            // A null plan or one without updates stops here. The updaters read the first update
            // and need at least one.
            var updatePlan = _traceCreator.Create(ref context, trackingContext, target);
            if (updatePlan == null || updatePlan.HasUpdate == false)
            {
                return;
            }
            _traceMapUpdater.UpdateTraceMap(updatePlan);
        }
    }

    public class PropagatorActionFactory 
    {
        private readonly LookupPreconditionFactory _lookupPreconditionFactory;
        private readonly ITraceLookupFactory _lookupFactory;
        private readonly ITraceCreatorFactory _traceCreatorFactory;
        private readonly CreateTraceConditionFactory _createTraceConditionFactory;
        private readonly TraceMapUpdaterFactory _traceMapUpdaterFactory;

        public PropagatorActionFactory(
            LookupPreconditionFactory lookupPreconditionFactory,
            ITraceLookupFactory lookupFactory,
            CreateTraceConditionFactory createTraceConditionFactory, 
            ITraceCreatorFactory traceCreatorFactory, 
            TraceMapUpdaterFactory traceMapUpdaterFactory)
        {
            _lookupPreconditionFactory = lookupPreconditionFactory;
            _lookupFactory = lookupFactory;
            _createTraceConditionFactory = createTraceConditionFactory;
            _traceCreatorFactory = traceCreatorFactory;
            _traceMapUpdaterFactory = traceMapUpdaterFactory;
        }

        public IDataFlowAction Create(PropagatorRule rule)
        {
            // Each factory picks its variant from the same rule, so all six stages agree on the
            // rule they serve.
            var selectTargetFunc = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            var conditionBefore = _lookupPreconditionFactory.Create(rule);
            var lookup = _lookupFactory.Create(rule);
            var beforeAction = _createTraceConditionFactory.Create(rule);
            var traceCreator = _traceCreatorFactory.Create(rule);
            var traceMapUpdater = _traceMapUpdaterFactory.Create(rule);

            return new PropagatorAction(rule, selectTargetFunc, conditionBefore, lookup, beforeAction, traceCreator, traceMapUpdater);
        }
    }
}
