/*
 * Runs one propagation rule at an instrumented call. It picks a target from the dataflow context,
 * then goes through a fixed chain of injected steps: a pre-lookup check, a lookup of previous
 * traces for the rule's sources, a pre-create check, creation of an update plan, an update
 * precondition and the trace map update. Any step can stop the chain by cancelling or by returning
 * null or empty, and then no later step runs. After an update, the per-thread assess context, when
 * present, counts the propagation events.
 */
using LanlaTra.Instrumentation;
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
	public class PropagatorAction : IDataflowAction
    {
		private readonly DataflowRule _rule;
		private readonly SelectTargetDelegate _selectTarget;
        private readonly IBeforeTraceLookupCondition _beforeLookupCondition;
        private readonly ITraceLookup _traceLookup;
        private readonly IBeforeCreateTraceCondition _createTraceCondition;
        private readonly ITraceCreator _traceCreator;
        private readonly ITraceUpdatePrecondition _traceUpdatePrecondition;
        private readonly IPropagatorTraceMapUpdater _traceMapUpdater;
		private readonly IThreadDataContainer _threadDataContainer;

		public PropagatorAction(DataflowRule rule, SelectTargetDelegate selectTarget, IBeforeTraceLookupCondition beforeCondition, ITraceLookup traceLookup, IBeforeCreateTraceCondition beforeCreateTrace, ITraceCreator traceCreator, ITraceUpdatePrecondition traceUpdatePrecondition, IPropagatorTraceMapUpdater traceMapUpdater, IThreadDataContainer threadDataContainer)
		{
			_rule = rule;
			_selectTarget = selectTarget;
            _beforeLookupCondition = beforeCondition;
            _traceLookup = traceLookup;
            _createTraceCondition = beforeCreateTrace;
            _traceCreator = traceCreator;
            _traceUpdatePrecondition = traceUpdatePrecondition;
            _traceMapUpdater = traceMapUpdater;
			_threadDataContainer = threadDataContainer;
		}

		public void Execute(ref DataflowContext context)
		{
            // The target is selected before any check, so both cancellation conditions and the
            // creator see the same object.
            var target = _selectTarget(ref context);
			if (_beforeLookupCondition.ShouldCancelPropagation(ref context, target))
				return;

			// Without source definitions there is nothing to look up, so no trace is created.
			if (_rule.Sources == null)
				return;

			var trackingContext = _traceLookup.GetPreviousTraces(ref context, _rule.Sources);
			if (trackingContext == null || !trackingContext.HasPreviousTraces)
				return;
			
			if (_createTraceCondition.ShouldCancelPropagation(ref context, target, trackingContext.PreviousTraces))
				return;

			var updatePlan = _traceCreator.Create(ref context, trackingContext, target);
			if (updatePlan == null || !updatePlan.HasUpdate)
				return;

			if (!_traceUpdatePrecondition.ShouldUpdate(updatePlan))
				return;

			// The trace map changes only after the plan has passed every check above.
			_traceMapUpdater.UpdateTraceMap(updatePlan);

			var threadData = _threadDataContainer.ThreadData;
			var assessContext = threadData.AssessContext;
			
			if (assessContext == null)
				return;

			// The count grows by the number of updates in the plan; for example, a plan with three
			// updates adds three.
			assessContext.IncrementPropagationEventCount(updatePlan.Updates.Count);
        }
    }
}
