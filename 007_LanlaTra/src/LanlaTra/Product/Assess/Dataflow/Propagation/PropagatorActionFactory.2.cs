/*
 * Assembles a PropagatorAction for one propagation rule by asking a separate factory for each
 * stage of its pipeline: the pre-lookup condition, the trace lookup, the creation condition, the
 * trace creator and the trace map updater. The target selector comes from the shared rule-action
 * utility, and the update precondition is chosen here from the rule's stack deny list. The thread
 * data container is passed through unchanged, so every created action reports its event counts
 * through the same container. The always-update precondition is one static instance shared by
 * every action that uses it.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    public class PropagatorActionFactory
    {
        /// <summary>
        /// One instance reused for every rule whose stack deny list is empty.
        /// </summary>
        private static readonly ITraceUpdatePrecondition AlwaysUpdateCondition = new AlwaysUpdatePrecondition();
        
        private readonly LookupPreconditionFactory _lookupPreconditionFactory;
        private readonly ITraceLookupFactory _lookupFactory;
        private readonly ITraceCreatorFactory _traceCreatorFactory;
        private readonly CreateTraceConditionFactory _createTraceConditionFactory;
        private readonly TraceMapUpdaterFactory _traceMapUpdaterFactory;
        private readonly IThreadDataContainer _threadDataContainer;


        public PropagatorActionFactory(
            LookupPreconditionFactory lookupPreconditionFactory, 
            ITraceLookupFactory lookupFactory,
            CreateTraceConditionFactory createTraceConditionFactory,
            ITraceCreatorFactory traceCreatorFactory,
            TraceMapUpdaterFactory traceMapUpdaterFactory,
            IThreadDataContainer threadDataContainer)
        {
            _lookupPreconditionFactory = lookupPreconditionFactory;
            _lookupFactory = lookupFactory;
            _createTraceConditionFactory = createTraceConditionFactory;
            _traceCreatorFactory = traceCreatorFactory;
            _traceMapUpdaterFactory = traceMapUpdaterFactory;
            _threadDataContainer = threadDataContainer;
        }

        public IDataFlowAction Create(PropagatorRule rule)
        {
            SelectTargetDelegate selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            IBeforeTraceLookupCondition beforeLookupCondition = _lookupPreconditionFactory.Create(rule);
            ITraceLookup traceLookup = _lookupFactory.Create(rule);
            IBeforeCreateTraceCondition createTraceCondition = _createTraceConditionFactory.Create(rule);
            ITraceCreator traceCreator = _traceCreatorFactory.Create(rule);
            ITraceUpdatePrecondition traceUpdatePrecondition = CreateTraceUpdatePrecondition(rule);
            IPropagatorTraceMapUpdater traceMapUpdater = _traceMapUpdaterFactory.Create(rule);

            return new PropagatorAction(rule, selectTarget, beforeLookupCondition, traceLookup, createTraceCondition, traceCreator, traceUpdatePrecondition, traceMapUpdater, _threadDataContainer);
        }

        /// <summary>
        /// Picks the update gate. A rule with at least one deny-list entry gets its own
        /// StackDenyListPrecondition built from that rule, so plans can be rejected by call stack.
        /// A zero-length list falls back to the shared always-update instance.
        /// </summary>
        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(PropagatorRule rule)
        {
            ITraceUpdatePrecondition returnPrecond = AlwaysUpdateCondition;

            if (rule.StackDenyList.Length > 0)
            {
                var denyListCondtion = new StackDenyListPrecondition(rule);
                returnPrecond = denyListCondtion;
            }

            return returnPrecond;
        }
    }
}
