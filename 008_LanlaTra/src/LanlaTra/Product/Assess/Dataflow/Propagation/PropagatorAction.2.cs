/*
 * Runs one propagator rule each time its instrumented method executes: it picks a target object
 * from the call context, then sends it through a fixed chain of stages held in readonly fields,
 * namely lookup precondition, lookup of earlier traces for the rule's sources, creation
 * precondition, creation of an update plan, update precondition and trace map update. A stage that
 * cancels, or a null or empty result, ends the call before the trace map is updated. Only after an
 * update does the current thread's assess context count the new propagation events.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Product.Assess.DataFlow.Propagation
{
    /// <summary>
    /// The class for executing instrumented propagator methods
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

        /// <summary>
        /// Used only at the end of Execute, to reach the assess context of the thread that is
        /// running the call.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        //
        // Constructors
        //

        /// <summary>
        /// Creates an instance
        /// </summary>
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

        //
        // Instance methods
        //

        /// <summary>
        /// Executes the instrumented custom propagator method call and handles trace propagation.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            // The target is selected first because the lookup precondition, the creation
            // precondition and the trace creator all take it as input.
            object target = _selectTarget(ref context);
            if (_beforeLookupCondition.ShouldCancelPropagation(ref context, target))
            {
                return;
            }
            var sources = _rule.Sources;
            // handle no sources
            if (sources == null)
            {
                return;
            }
            // A null tracking context, or one without earlier traces, means none of the sources
            // carries tracked data, so there is nothing to carry over to the target.
            TrackingContext trackingContext = _traceLookup.GetPreviousTraces(ref context, sources);
            if(trackingContext == null || !trackingContext.HasPreviousTraces)
            {
                return;
            }

            var previousTraces = trackingContext.PreviousTraces;
            if (_createTraceCondition.ShouldCancelPropagation(ref context, target, previousTraces))
            {
                return;
            }

            // The update precondition is asked only when the plan exists and has updates, because
            // the || checks stop at the first true condition.
            TraceUpdatePlan updatePlan = _traceCreator.Create(ref context, trackingContext, target);
            if (updatePlan == null || !updatePlan.HasUpdate || !_traceUpdatePrecondition.ShouldUpdate(updatePlan))
            {
                return;
            }
            // The trace map changes only here, after every stage has agreed, so a cancelled call
            // leaves no partial update behind.
            _traceMapUpdater.UpdateTraceMap(updatePlan);

            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            // The count grows by the number of updates in the plan, so a plan holding 3 updates
            // adds 3; when the thread has no assess context, ?. skips the count.
            assessContext?.IncrementPropagationEventCount(updatePlan.Updates.Count);
        }
    }
}
