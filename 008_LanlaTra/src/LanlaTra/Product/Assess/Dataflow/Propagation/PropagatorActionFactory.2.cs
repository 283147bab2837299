/*
 * Builds one PropagatorAction for each PropagatorRule: each injected factory supplies the stage
 * that fits the rule, and the stages are passed in the order PropagatorAction.Execute runs them.
 * The factories and the thread data container are shared by every action this instance creates.
 * The update precondition is chosen here and not by an injected factory.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    /// <summary>
    /// The class for constructing propagator actions
    /// </summary>
    public class PropagatorActionFactory
    {
        private readonly LookupPreconditionFactory _lookupPreconditionFactory;
        private readonly ITraceLookupFactory _lookupFactory;
        private readonly ITraceCreatorFactory _traceCreatorFactory;
        private readonly CreateTraceConditionFactory _createTraceConditionFactory;
        private readonly TraceMapUpdaterFactory _traceMapUpdaterFactory;
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// A single shared instance; it takes no rule, so every rule without stack deny entries can
        /// reuse it.
        /// </summary>
        private static readonly ITraceUpdatePrecondition AlwaysUpdateCondition = new AlwaysUpdatePrecondition();

        //
        // Constructor
        //

        /// <summary>
        /// Creates an instance
        /// </summary>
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

        //
        // Instance methods
        //

        /// <summary>
        /// Creates an action from the given rule
        /// </summary>
        public IDataFlowAction Create(PropagatorRule rule)
        {
            // The target selector is built once per rule from rule.Target, not on each call of the
            // action.
            var selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            IBeforeTraceLookupCondition beforeCondition = _lookupPreconditionFactory.Create(rule);
            var lookup = _lookupFactory.Create(rule);
            IBeforeCreateTraceCondition beforeCreateTrace = _createTraceConditionFactory.Create(rule);
            // The returned object is the trace creator for the action, despite the variable's
            // name.
            ITraceCreator traceCreatorFactory = _traceCreatorFactory.Create(rule);

            ITraceUpdatePrecondition updateTraceCondition = CreateTraceUpdatePrecondition(rule);
            var traceMapUpdater = _traceMapUpdaterFactory.Create(rule);
            // Arguments must keep the order of the PropagatorAction constructor, whose parameters
            // share several interface types with each other only by role, so a swap of two stages
            // would change the order of checks.
            return new PropagatorAction(rule,
                selectTargetFunction,
                beforeCondition,
                lookup,
                beforeCreateTrace,
                traceCreatorFactory,
                updateTraceCondition,
                traceMapUpdater,
                _threadDataContainer);
        }

        /// <summary>
        /// Picks the last check made before the trace map is updated, based only on the rule's
        /// stack deny list.
        /// </summary>
        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(PropagatorRule rule)
        {
            // A list with one entry gives a StackDenyListPrecondition built from the rule; an
            // empty list gives the shared precondition that always allows the update.
            if (rule.StackDenyList.Length > 0)
            {
                return new StackDenyListPrecondition(rule);
            }
            return AlwaysUpdateCondition;
        }
    }
}
