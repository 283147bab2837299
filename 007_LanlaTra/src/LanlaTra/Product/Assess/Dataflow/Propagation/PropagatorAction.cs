/*
 * Runs one propagation rule, carrying trace data from the rule's sources onto a selected target
 * value. Execute passes the dataflow context through a fixed chain of injected steps: it picks the
 * target, checks a lookup precondition, finds the previous traces for the rule's sources, checks a
 * creation precondition, builds an update plan, and applies that plan if the update precondition
 * allows it. A cancel, a null result or an empty result at any step ends the call early. So later
 * steps run only when every earlier one has passed, and the trace map and event count change only
 * at the final step.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.Tracking;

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

        public PropagatorAction(DataflowRule rule,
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

        public void Execute(ref DataflowContext context)
        {
            // The target is chosen before any check, because both preconditions receive it and the
            // creator builds the plan for it.
            var targetValue = _selectTarget(ref context);
               
            if (_beforeLookupCondition.ShouldCancelPropagation(ref context, targetValue))
            {
                return;
            }

            // Without configured sources there is nothing to look up, so the action stops before
            // calling the lookup.
            if (_rule.Sources == null)
            {
                return;
            }

            // A null tracking context and one with no previous traces are treated alike: there is
            // nothing to propagate.
            var trackingContext = _traceLookup.GetPreviousTraces(ref context, _rule.Sources);
            if (trackingContext == null || !trackingContext.HasPreviousTraces)
            {
                return;
            }

            // The creation check sees the traces that were found, so it can cancel based on them
            // rather than only on the target.
            if (_createTraceCondition.ShouldCancelPropagation(ref context, targetValue, trackingContext.PreviousTraces))
            {
                return;
            }

            // A null plan and a plan with no updates both end the call, so the update precondition
            // never sees an empty plan.
            var updatePlan = _traceCreator.Create(ref context, trackingContext, targetValue);
            if (updatePlan == null || !updatePlan.HasUpdate)
            {
                return;
            }

            // The trace map is updated before the count is raised. The count grows by the number
            // of updates in the plan, so a plan with 3 updates adds 3. If the thread has no assess
            // context, the map still changes but nothing is counted.
            if (_traceUpdatePrecondition.ShouldUpdate(updatePlan))
            {
                _traceMapUpdater.UpdateTraceMap(updatePlan);
                var assessContext = _threadDataContainer.ThreadData.AssessContext;
                assessContext?.IncrementPropagationEventCount(updatePlan.Updates.Count);
            }
        }
    }
}
