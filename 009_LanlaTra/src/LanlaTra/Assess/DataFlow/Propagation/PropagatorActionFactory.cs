/*
 * Builds a PropagatorAction for a propagator rule by asking one factory per pipeline stage for the
 * strategy that fits the rule, then wiring those strategies together with a target selector. The
 * factories are injected once and reused for every rule, so what an action does depends on what
 * each factory picks for the rule.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation
{
    public class PropagatorActionFactory
    {
        private readonly LookupPreconditionFactory lookupConditionFactory;
        private readonly ITraceLookupFactory lookupFactory;
        private readonly ITraceCreatorFactory traceCreatorFactory;
        private readonly CreateTraceConditionFactory createTraceConditionFactory;
        private readonly TraceMapUpdaterFactory traceMapUpdaterFactory;

        /// <summary>
        /// The constructor takes the creation-condition factory before the trace creator factory,
        /// which is not the order of the fields.
        /// </summary>
        public PropagatorActionFactory(
            LookupPreconditionFactory lookupPreconditionFactory,
            ITraceLookupFactory lookupFactory,
            CreateTraceConditionFactory createTraceConditionFactory,
            ITraceCreatorFactory traceCreatorFactory,
            TraceMapUpdaterFactory traceMapUpdaterFactory)
        {
            this.lookupConditionFactory = lookupPreconditionFactory;
            this.lookupFactory = lookupFactory;
            this.createTraceConditionFactory = createTraceConditionFactory;
            this.traceCreatorFactory = traceCreatorFactory;
            this.traceMapUpdaterFactory = traceMapUpdaterFactory;
        }

        public IDataFlowAction Create(PropagatorRule rule)
        {
            // The selector is built once from the rule's target description and later called with
            // each call's context to get the object that receives the new trace.
            var selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            var lookupCondition = lookupConditionFactory.Create(rule);
            var lookup = lookupFactory.Create(rule);
            var createTraceCondition = createTraceConditionFactory.Create(rule);
            var traceCreator = traceCreatorFactory.Create(rule);
            var traceMapUpdater = traceMapUpdaterFactory.Create(rule);

            // The rule is passed along as well because the action reads its Sources each time it
            // runs.
            return new PropagatorAction(rule, selectTarget, lookupCondition, lookup, createTraceCondition, traceCreator, traceMapUpdater);
        }
    }
}
