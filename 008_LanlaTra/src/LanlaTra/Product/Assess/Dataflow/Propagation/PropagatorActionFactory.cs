/*
 * Builds a PropagatorAction from a PropagatorRule by asking each injected factory for the piece
 * that matches its stage, then wiring those pieces together with the shared thread data container.
 * The factories are kept for the life of this object and are consulted on every Create call, so
 * each rule gets whatever lookup, creator, condition and updater instances those factories return.
 * Only the update precondition is chosen in this class.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;

namespace LanlaTra.Product.Assess.Dataflow.Propagation
{
	public class PropagatorActionFactory
	{
		/// <summary>
		/// Shared by every rule that has no stack deny list. Because it is static, a single
		/// instance serves all such actions.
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
			_traceCreatorFactory = traceCreatorFactory;
			_createTraceConditionFactory = createTraceConditionFactory;
			_traceMapUpdaterFactory = traceMapUpdaterFactory;
			_threadDataContainer = threadDataContainer;
		}

		public IDataflowAction Create(PropagatorRule rule)
		{
			// This runs once per action; the resulting delegate is called on every Execute.
			var selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            var beforeLookupCondition = _lookupPreconditionFactory.Create(rule);
            var traceLookup = _lookupFactory.Create(rule);
			var createTraceCondition = _createTraceConditionFactory.Create(rule);
			var traceCreator = _traceCreatorFactory.Create(rule);
			var traceUpdatePrecondition = CreateTraceUpdatePrecondition(rule);
			var traceMapUpdater = _traceMapUpdaterFactory.Create(rule);
			
			return new PropagatorAction(rule, selectTarget, beforeLookupCondition, traceLookup, createTraceCondition, traceCreator, traceUpdatePrecondition, traceMapUpdater, _threadDataContainer);
		}

		private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(PropagatorRule rule)
		{
			// A non-empty deny list, even one entry, gets a rule-specific
			// StackDenyListPrecondition, and an empty one falls back to the shared always-update
			// precondition. A null list would throw here.
			if (rule.StackDenyList.Length > 0)
			{
				return new StackDenyListPrecondition(rule);
			}

			return AlwaysUpdateCondition;
		}
	}
}
