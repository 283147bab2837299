/*
 * Builds a PropagatorAction for a propagator rule. It asks each injected factory for one pipeline
 * step matched to that rule, and every action shares the factory's thread data container. The
 * update precondition is the only step chosen in this file. Rules whose stack deny list has no
 * entries share a single static always-update instance. Other rules get a
 * StackDenyListPrecondition bound to the rule.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Actions;

namespace LanlaTra.Product.Assess.Dataflow.Propagation
{
    public class PropagatorActionFactory
    {
        private readonly LookupPreconditionFactory _lookupPreconditionFactory;
        private readonly ITraceLookupFactory _lookupFactory;
        private readonly ITraceCreatorFactory _traceCreatorFactory;
        private readonly CreateTraceConditionFactory _createTraceConditionFactory;
        private readonly TraceMapUpdaterFactory _traceMapUpdaterFactory;
        private readonly IThreadDataContainer _threadDataContainer;
        
        /// <summary>
        /// One instance is reused for every rule with an empty stack deny list, instead of
        /// allocating a new one per rule.
        /// </summary>
        private static readonly ITraceUpdatePrecondition AlwaysUpdateCondition = new AlwaysUpdatePrecondition();

        public PropagatorActionFactory(LookupPreconditionFactory lookupPreconditionFactory, ITraceLookupFactory lookupFactory, CreateTraceConditionFactory createTraceConditionFactory, ITraceCreatorFactory traceCreatorFactory, TraceMapUpdaterFactory traceMapUpdaterFactory, IThreadDataContainer threadDataContainer)
        {
            _lookupPreconditionFactory = lookupPreconditionFactory;
            _lookupFactory = lookupFactory;
            _createTraceConditionFactory = createTraceConditionFactory;
            _traceCreatorFactory = traceCreatorFactory;
            _traceMapUpdaterFactory = traceMapUpdaterFactory;
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Each call builds a new set of steps, so two rules never share a lookup, a creator or an
        /// updater unless their factories hand back the same object.
        /// </summary>
        public IDataflowAction Create(PropagatorRule rule)
        {
            // The selector is built from the rule's Target and is the delegate that Execute calls
            // first, to pick the value that traces are propagated onto.
            var selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            var beforeCondition = _lookupPreconditionFactory.Create(rule);
            var traceLookup = _lookupFactory.Create(rule);
            var beforeCreateTrace = _createTraceConditionFactory.Create(rule);
            var traceCreator = _traceCreatorFactory.Create(rule);
            var traceUpdatePrecondition = CreateTraceUpdatePrecondition(rule);
            var traceMapUpdater = _traceMapUpdaterFactory.Create(rule);

            return new PropagatorAction(rule, selectTarget, beforeCondition, traceLookup, beforeCreateTrace, traceCreator, traceUpdatePrecondition, traceMapUpdater, _threadDataContainer);
        }
    
        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(PropagatorRule rule)
        {
            // A Length of zero or less picks the shared always-update precondition. Any entry in
            // the deny list makes the update depend on the stack check instead.
            if (rule.StackDenyList.Length <= 0)
            {
                return AlwaysUpdateCondition;
            }

            ITraceUpdatePrecondition stackDenyListPrecondition = new StackDenyListPrecondition(rule);

            return stackDenyListPrecondition;
        }
    }
}
