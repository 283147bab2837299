/*
 * Builds the data-flow action for a trigger rule, choosing by the rule's name. A rule named
 * "stored-xss" gets one shared DoNothingAction. Every other rule gets a new
 * ComposableTriggerAction assembled from its precondition, an evaluator chosen by
 * TriggerEvaluatorFactory, a vulnerability builder, and the services shared by all actions this
 * factory creates. Name comparisons are exact and case-sensitive.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class TriggerActionFactory
    {
        /// <summary>
        /// One instance reused for every "stored-xss" rule, so callers may receive the same object
        /// more than once.
        /// </summary>
        private readonly IDataFlowAction finding = new DoNothingAction();
        private readonly IAssessContext assessContext;
        private readonly IRequestContext requestContext;
        private readonly IVulnerabilityReporter vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager exclusionManager;
        private readonly IStackTraceCache stackTraceCache;
        private readonly IVulnerabilityBuilder vulnerabilityBuilder;
        private readonly IVulnerabilityBuilder xssVulnerabilityBuilder;
        private readonly IBeforeTriggerEvaluationFactory beforeTriggerEvaluationFactory;
        private readonly TriggerEvaluatorFactory triggerEvaluatorFactory;
        private readonly ITriggerEventBuilder triggerEventBuilder;

        /// <summary>
        /// The builders arrive as concrete types but are stored as IVulnerabilityBuilder, so
        /// GetVulnerabilityBuilder can pick either one per rule.
        /// </summary>
        public TriggerActionFactory(
            IAssessContext assessContext,
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IStackTraceCache stackTraceCache,
            VulnerabilityBuilder vulnerabilityBuilder,
            XssVulnerabilityBuilder xssVulnerabilityBuilder,
            TriggerEvaluatorFactory triggerEvaluatorFactory,
            IBeforeTriggerEvaluationFactory beforeTriggerEvaluationFactory,
            ITriggerEventBuilder triggerEventBuilder
            )
        {
            this.assessContext = assessContext;
            this.requestContext = requestContext;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.exclusionManager = exclusionManager;
            this.stackTraceCache = stackTraceCache;
            this.vulnerabilityBuilder = vulnerabilityBuilder;
            this.xssVulnerabilityBuilder = xssVulnerabilityBuilder;
            this.beforeTriggerEvaluationFactory = beforeTriggerEvaluationFactory;
            this.triggerEvaluatorFactory = triggerEvaluatorFactory;
            this.triggerEventBuilder = triggerEventBuilder;
        }

        /// <summary>
        /// Builds a trigger based off the provided rule
        /// </summary>
        /// <param name="rule">The rule used to build the trigger</param>
        public IDataFlowAction Create(TriggerRule rule)
        {
            // Checked before any other factory is called, so no precondition, evaluator or builder
            // is requested for this rule.
            if (rule.Name == "stored-xss")
            {
                // We currently do not detect stored xss, so just return DoNothing.
                return this.finding;
            }

            // The precondition, evaluator and builder are requested for each rule, while the event
            // builder and the services are passed on as the same shared instances.
            var beforeTriggerEvaluationCondition = beforeTriggerEvaluationFactory.Create(rule);

            var triggerEvaluator = this.triggerEvaluatorFactory.Create(rule);

            var vulnerabilityBuilder = this.GetVulnerabilityBuilder(rule);

            return new ComposableTriggerAction(rule, beforeTriggerEvaluationCondition, triggerEvaluator, this.triggerEventBuilder, this.requestContext, this.assessContext, vulnerabilityReporter, exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }

        private IVulnerabilityBuilder GetVulnerabilityBuilder(TriggerRule rule)
        {
            // Only "reflected-xss" uses the XSS builder; any other name falls back to the general
            // builder.
            var vulnerabilityBuilder = this.vulnerabilityBuilder;
            if (rule.Name == "reflected-xss")
            {
                vulnerabilityBuilder = this.xssVulnerabilityBuilder;
            }

            return vulnerabilityBuilder;
        }
    }
}
