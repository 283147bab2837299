/*
 * Runs one propagation rule at an instrumented call by picking a target from the context and then
 * passing it through a fixed chain of collaborators supplied by the factory. A pre-lookup
 * condition may stop the run early. Next, the rule's sources are used to find previous traces, and
 * a creation condition may stop the run again. A creator then builds an update plan, an update
 * precondition gates it, and the trace map updater applies it. Any stage can end the run, and
 * every later stage is then skipped, so the trace map is never changed from a half-finished
 * pipeline.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    /// <summary>
    /// Logic to perform propagation - used by <see cref="PropagatorActionFactory"/>.
    /// </summary>
    public class PropagatorAction : IDataFlowAction
    {
        private readonly DataFlowRule _rule;
        private readonly SelectTargetDelegate _selectTarget;
        private readonly IBeforeTraceLookupCondition _beforeLookupCondition;
        private readonly ITraceLookup _traceLookup;
        private readonly IBeforeCreateTraceCondition _createTraceCondition;
        private readonly ITraceCreator _traceCreator;
        private readonly ITraceUpdatePrecondition _traceUpdatePrecondition;
        private readonly IPropagatorTraceMapUpdater _traceMapUpdater;
        private readonly IThreadDataContainer _threadDataContainer;

        public PropagatorAction(DataFlowRule rule, SelectTargetDelegate selectTarget, IBeforeTraceLookupCondition beforeCondition, ITraceLookup traceLookup, IBeforeCreateTraceCondition beforeCreateTrace, ITraceCreator traceCreator, ITraceUpdatePrecondition traceUpdatePrecondition, IPropagatorTraceMapUpdater traceMapUpdater, IThreadDataContainer threadDataContainer)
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

        /// <summary>
        /// The pre-lookup condition is checked even when the rule has no sources; with null sources
        /// nothing further happens after it.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            object target = _selectTarget.Invoke(ref context);

            if (_beforeLookupCondition.ShouldCancelPropagation(ref context, target))
                return;

            if (_rule.Sources != null)
            {
                var traceContext = _traceLookup.GetPreviousTraces(ref context, _rule.Sources);
                // Without previous traces there is no tracked data to carry forward, so the target
                // is left untouched.
                if (traceContext == null || !traceContext.HasPreviousTraces)
                {
                    return;
                }

                if (_createTraceCondition.ShouldCancelPropagation(ref context, target, traceContext.PreviousTraces))
                {
                    return;
                }

                TraceUpdatePlan plan = _traceCreator.Create(ref context, traceContext, target);

                // A plan that is null, has no updates, or is rejected by the precondition (for
                // example by a stack deny-list match) is dropped before the map is changed.
                if (plan == null
                    || !plan.HasUpdate
                    || !_traceUpdatePrecondition.ShouldUpdate(plan))
                    return;

                _traceMapUpdater.UpdateTraceMap(plan);
                // The count grows by the number of updates applied, so a plan with 2 updates adds
                // 2. The count is skipped when the thread has no assess context.
                _threadDataContainer.ThreadData.AssessContext?.IncrementPropagationEventCount(plan.Updates.Count);

            }
        }
    }
}
