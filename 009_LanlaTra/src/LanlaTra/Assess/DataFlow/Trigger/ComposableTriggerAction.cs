/*
 * Runs one trigger rule against an intercepted call and, when every stage passes, reports a
 * finding. Execute moves the DataFlowContext through a fixed chain: the stack blacklist, the
 * optional precondition, the rule's evaluator, the exclusion manager, the event builder, the
 * vulnerability builder and finally the reporter. One TrackingContext is created for each call,
 * and the evaluator fills it with the traces it looks up. The exclusion manager and the event
 * builder then read it, and the vulnerability builder reads it through PreviousTraces. Any stage
 * that rejects the call or returns null ends it without a report.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class ComposableTriggerAction : IDataFlowAction
    {
        private readonly TriggerRule rule;
        private readonly IBeforeTriggerEvaluation beforeTriggerEvaluationCondition;
        private readonly ITriggerEvaluator triggerEvaluator;
        private readonly ITriggerEventBuilder eventBuilder;
        private readonly IRequestContext requestContext;
        private readonly IAssessContext assessContext;
        private readonly IVulnerabilityReporter vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager exclusionManager;
        private readonly IStackTraceCache stackTraceCache;
        private readonly IVulnerabilityBuilder vulnerabilityBuilder;
        /// <summary>
        /// Computed once in the constructor so that Execute skips fetching a stack trace when the
        /// rule has no blacklist entries.
        /// </summary>
        private readonly bool hasBlacklistStackMatchers;

        /// <summary>
        /// Only triggerEvaluator and triggerEventBuilder are null-checked. The rule is dereferenced
        /// at once, so a null rule fails with NullReferenceException, while a null precondition is
        /// allowed and never cancels.
        /// </summary>
        public ComposableTriggerAction(TriggerRule rule,
                                       IBeforeTriggerEvaluation beforeTriggerEvaluationCondition,
                                       ITriggerEvaluator triggerEvaluator,
                                       ITriggerEventBuilder triggerEventBuilder,
                                       IRequestContext requestContext,
                                       IAssessContext assessContext,
                                       IVulnerabilityReporter vulnerabilityReporter,
                                       IVulnerabilityExclusionManager exclusionManager,
                                       IStackTraceCache stackTraceCache,
                                       IVulnerabilityBuilder vulnerabilityBuilder)
        {
            this.rule = rule;
            this.beforeTriggerEvaluationCondition = beforeTriggerEvaluationCondition;
            this.triggerEvaluator = triggerEvaluator ?? throw new ArgumentNullException(nameof(triggerEvaluator));
            this.eventBuilder = triggerEventBuilder ?? throw new ArgumentNullException(nameof(triggerEventBuilder));
            this.requestContext = requestContext;
            this.assessContext = assessContext;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.exclusionManager = exclusionManager;
            this.stackTraceCache = stackTraceCache;
            this.vulnerabilityBuilder = vulnerabilityBuilder;

            hasBlacklistStackMatchers = rule.StackBlacklist != null && rule.StackBlacklist.Length > 0;
        }

        public void Execute(ref DataFlowContext context)
        {
            if (hasBlacklistStackMatchers)
            {
                // A blacklisted frame on the current stack suppresses the trigger before any
                // evaluation work is done.
                if (rule.StackBlacklist.Matches(context.GetStackTrace(stackTraceCache)))
                {
                    return;
                }
            }

            // The null-conditional together with "?? false" means a missing precondition never
            // cancels the trigger.
            if (this.beforeTriggerEvaluationCondition?.ShouldCancelTrigger(ref context) ?? false)
            {
                return;
            }

            // The using block disposes the ScopeHelper on every exit path, including each early
            // return below.
            using (new ScopeHelper(this.assessContext, !this.rule.IsScoped))
            {
                // Created fresh in every Execute call, so traces recorded for one invocation are
                // not seen by another.
                var tracking = new TrackingContext();
                if (!this.triggerEvaluator.IsSatisfied(this.rule, ref context, tracking))
                {
                    return;
                }

                if (this.exclusionManager.IsFindingExcluded(ref context, tracking, rule.Name))
                {
                    return;
                }

                var traceEvent = this.eventBuilder.Create(this.rule, ref context, tracking);
                if (traceEvent == null)
                {
                    return;
                }

                // Receives the traces that the evaluator recorded in tracking while it checked the
                // receiver and the parameters.
                var finding = this.vulnerabilityBuilder.Build(
                    rule.Name,
                    traceEvent,
                    tracking.PreviousTraces
                );

                if (finding == null)
                {
                    return;
                }

                this.ReportFinding(finding);
            }
        }

        private void ReportFinding(FindingSensors findingSource)
        {
            // Current may be null: the log line then falls back to "unknown", but SendFinding
            // still receives the null value.
            var current = this.requestContext.Current;
            Logging.LogDebug(() => $"Dataflow Finding '{findingSource.RuleId}' for {current?.Uri ?? "unknown"}. Framework: {current?.Activity?.Framework}");
            this.vulnerabilityReporter.SendFinding(current, findingSource);
        }
    }
}
