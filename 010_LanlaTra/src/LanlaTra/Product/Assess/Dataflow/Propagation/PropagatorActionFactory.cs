/*
 * Builds a propagation action for a propagator rule by asking each per-step factory for the piece
 * that matches the rule. It then passes those pieces, with the shared thread data container, into
 * the action's constructor in pipeline order. Only the update precondition is chosen here: a stack
 * deny-list precondition when the rule lists deny-list entries, otherwise one shared always-update
 * instance. The factory keeps no per-rule state between calls, so one instance can build actions
 * for many rules.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Policy.Rules;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    public class PropagatorActionFactory
    {
        /// <summary>
        /// One static instance is handed to every action whose rule has an empty stack deny list,
        /// across all factory instances.
        /// </summary>
        private static readonly ITraceUpdatePrecondition AlwaysUpdateCondition = new AlwaysUpdatePrecondition();

        private readonly LookupPreconditionFactory _lookupPreconditionFactory;
        private readonly ITraceLookupFactory _lookupFactory;
        private readonly ITraceCreatorFactory _traceCreatorFactory;
        private readonly CreateTraceConditionFactory _createTraceConditionFactory;
        private readonly TraceMapUpdaterFactory _traceMapUpdaterFactory;
        private readonly IThreadDataContainer _threadDataContainer;

        public PropagatorActionFactory(LookupPreconditionFactory lookupPreconditionFactory,
            ITraceLookupFactory lookupFactory,
            CreateTraceConditionFactory createTraceConditionFactory,
            ITraceCreatorFactory traceCreatorFactory,
            TraceMapUpdaterFactory traceMapUpdaterFactory,
            IThreadDataContainer threadDataContainer)
        {
            _lookupPreconditionFactory = lookupPreconditionFactory;
            _lookupFactory = lookupFactory;
            _traceCreatorFactory = traceCreatorFactory;
            _createTraceConditionFactory = createTraceConditionFactory;
            _traceMapUpdaterFactory = traceMapUpdaterFactory;
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Each call builds a new action with its own step objects, except the always-update
        /// precondition, which may be the shared instance.
        /// </summary>
        public IDataFlowAction Create(PropagatorRule rule)
        {
            // The target selector is derived from the rule's Target description and later picks
            // the object that propagation writes to.
            var selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            var beforeLookupCondition = _lookupPreconditionFactory.Create(rule);
            var traceLookup = _lookupFactory.Create(rule);
            var createTraceCondition = _createTraceConditionFactory.Create(rule);
            var traceCreator = _traceCreatorFactory.Create(rule);
            var traceUpdatePrecondition = CreateTraceUpdatePrecondition(rule);
            var traceMapUpdater = _traceMapUpdaterFactory.Create(rule);
            return new PropagatorAction(rule,
                                        selectTargetFunction,
                                        beforeLookupCondition,
                                        traceLookup,
                                        createTraceCondition,
                                        traceCreator,
                                        traceUpdatePrecondition,
                                        traceMapUpdater,
                                        _threadDataContainer);
        }

        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(PropagatorRule rule)
        {
            // StackDenyList.Length is read directly, so the rule must carry a non-null array. A
            // rule with two deny-list entries gets its own StackDenyListPrecondition built from
            // that rule, while an empty array falls through to the shared instance.
            if (rule.StackDenyList.Length > 0)
            {
                ITraceUpdatePrecondition condition = new StackDenyListPrecondition(rule);
                return condition;
            }

            return AlwaysUpdateCondition;
        }
    }
}
