/*
 * Runs one data-flow propagation rule as a fixed pipeline of injected steps. First it selects the
 * target and checks the lookup precondition. Then it looks up previous traces from the rule's
 * sources and checks the creation condition. The creator then builds an update plan, the update
 * precondition vets that plan, and the updater applies it to the trace map. Finally the thread's
 * propagation event count is raised by the number of updates. Any step can end the call early, and
 * later steps depend on earlier results: the lookup result feeds the creation condition and the
 * creator, and the plan feeds the precondition and the updater.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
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

        public PropagatorAction(DataFlowRule rule,
            SelectTargetDelegate selectTarget,
            IBeforeTraceLookupCondition beforeCondition,
            ITraceLookup traceLookup,
            IBeforeCreateTraceCondition beforeCreateTrace,
            ITraceCreator traceCreator,
            ITraceUpdatePrecondition traceUpdatePrecondition,
            IPropagatorTraceMapUpdater traceMapUpdater,
            IThreadDataContainer threadDataContainer)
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
        /// Every early return leaves the trace map and the propagation count untouched, so only a
        /// plan that passes all checks has any effect.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            var targetObject = _selectTarget(ref context);

            if (_beforeLookupCondition.ShouldCancelPropagation(ref context, targetObject))
            {
                return;
            }

            // A rule with no sources has nothing to look up, so propagation stops before the
            // lookup is called.
            if (_rule.Sources == null)
            {
                return;
            }

            var result = _traceLookup.GetPreviousTraces(ref context, _rule.Sources);
            // A null result and a result without previous traces both mean there is nothing to
            // propagate from.
            if (result == null || !result.HasPreviousTraces)
            {
                return;
            }

            if (_createTraceCondition.ShouldCancelPropagation(ref context, targetObject, result.PreviousTraces))
            {
                return;
            }

            var plan = _traceCreator.Create(ref context, result, targetObject);
            // A null plan or a plan with no updates is dropped before the update precondition is
            // asked.
            if (plan == null || !plan.HasUpdate)
            {
                return;
            }

            if (!_traceUpdatePrecondition.ShouldUpdate(plan))
            {
                return;
            }

            _traceMapUpdater.UpdateTraceMap(plan);

            // The count is taken only after the map update and uses the plan's update count, so a
            // plan with 3 updates adds 3. If the thread has no assess context, the count is
            // skipped.
            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            assessContext?.IncrementPropagationEventCount(plan.Updates.Count);
        }
    }
}
