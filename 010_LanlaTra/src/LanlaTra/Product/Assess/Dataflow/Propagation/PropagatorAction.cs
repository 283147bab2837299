/*
 * Runs propagation for one dataflow rule as a fixed chain of steps that the factory builds per
 * rule and the action runs on each call. The steps are: select a target, ask a pre-lookup
 * condition, look up previous traces from the rule's sources, ask a pre-create condition, build an
 * update plan, ask an update precondition, then apply the plan to the trace map. The last step
 * also adds the plan's update count to the thread's assess context. Any step that cancels or
 * yields nothing ends the call with no change at all. A static helper reports whether every
 * previous trace is below a fixed event cap.
 */
using LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation
{
    public static class PropagationHelper
    {
        /// <summary>
        /// Cap on events per trace; a trace whose EventsCount is 100 or more counts as full.
        /// </summary>
        public static readonly int EventLimit = 100;

        /// <summary>
        /// Scans in order and stops at the first trace at or over the cap, so counts [3, 100, 5]
        /// return false at index 1. An empty list returns true, and a null list throws on Count.
        /// </summary>
        public static bool DoPreviousTracesHaveLessThanEventLimit(System.Collections.Generic.List<AssessTrace> previousTraces)
        {
            for (var i = 0; i < previousTraces.Count; i++)
            {
                if (previousTraces[i].EventsCount >= EventLimit)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public class PropagatorAction : IDataflowAction
    {
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// Of the rule, only Sources is read here; the other behaviours come in through the
        /// injected steps.
        /// </summary>
        private readonly Instrumentation.Policy.DataflowRule _rule;
        private readonly SelectTargetDelegate _selectTarget;
        private readonly IBeforeTraceLookupCondition _beforeLookupCondition;
        private readonly ITraceLookup _traceLookup;
        private readonly IBeforeCreateTraceCondition _createTraceCondition;
        private readonly ITraceCreator _traceCreator;
        private readonly ITraceUpdatePrecondition _traceUpdatePrecondition;
        private readonly IPropagatorTraceMapUpdater _traceMapUpdater;


        public PropagatorAction(
            Instrumentation.Policy.DataflowRule rule,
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
            // The target is chosen first because both cancel conditions and the trace creator
            // receive it.
            object target = _selectTarget(ref context);

            if (_beforeLookupCondition.ShouldCancelPropagation(ref context, target))
            {
                return;
            }

            // Without sources there is nothing to look up, so the rule propagates nothing.
            if (_rule.Sources == null)
            {
                return;
            }

            TrackingContext trackingContext = _traceLookup.GetPreviousTraces(ref context, _rule.Sources);
            // A missing context and a context with no previous traces both mean no tracked data
            // reached this call.
            if (trackingContext == null || !trackingContext.HasPreviousTraces)
            {
                return;
            }

            // This check sees the previous traces as well as the target, unlike the pre-lookup
            // check, so it can cancel based on what was found.
            if (_createTraceCondition.ShouldCancelPropagation(ref context, target, trackingContext.PreviousTraces))
            {
                return;
            }

            TraceUpdatePlan updatePlan = _traceCreator.Create(ref context, trackingContext, target);
            // A null plan and a plan without updates are treated alike: nothing is written.
            if (updatePlan == null || !updatePlan.HasUpdate)
            {
                return;
            }

            if (!_traceUpdatePrecondition.ShouldUpdate(updatePlan))
            {
                return;
            }

            // The trace map changes only here, after every check has passed.
            _traceMapUpdater.UpdateTraceMap(updatePlan);

            // increment propagation event count
            IAssessContext assessContext = _threadDataContainer.ThreadData.AssessContext;
            // The count added is the number of planned updates, e.g. 2 for a plan with two
            // updates. With no assess context the map is still updated but nothing is counted.
            assessContext?.IncrementPropagationEventCount(updatePlan.Updates.Count);
        }
    }

    public class PropagatorActionFactory
    {
        /// <summary>
        /// One stateless instance shared by every action whose rule has an empty stack deny list.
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

        /// <summary>
        /// Each step is built from the same rule, so one action holds steps that all agree on that
        /// rule's settings.
        /// </summary>
        public IDataflowAction Create(PropagatorRule rule)
        {
            SelectTargetDelegate targetDelegate = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            IBeforeTraceLookupCondition lookupPrecondition = _lookupPreconditionFactory.Create(rule);
            ITraceLookup lookup = _lookupFactory.Create(rule);
            IBeforeCreateTraceCondition createTraceCondition = _createTraceConditionFactory.Create(rule);
            ITraceCreator traceCreator = _traceCreatorFactory.Create(rule);
            ITraceUpdatePrecondition traceUpdatePrecondition = CreateTraceUpdatePrecondition(rule);
            IPropagatorTraceMapUpdater traceMapUpdater = _traceMapUpdaterFactory.Create(rule);
            return new PropagatorAction(rule, targetDelegate, lookupPrecondition, lookup, createTraceCondition, traceCreator, traceUpdatePrecondition, traceMapUpdater, _threadDataContainer);
        }

        private ITraceUpdatePrecondition CreateTraceUpdatePrecondition(PropagatorRule rule)
        {
            // A non-empty deny list gets a precondition built from the rule; otherwise the shared
            // always-update instance is returned.
            if (rule.StackDenyList.Length > 0)
            {
                return new StackDenyListPrecondition(rule);
            }

            return AlwaysUpdateCondition;
        }
    }
}
