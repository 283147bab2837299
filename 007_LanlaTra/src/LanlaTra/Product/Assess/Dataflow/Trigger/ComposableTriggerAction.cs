using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions;
using LanlaTra.Product.Assess.Reporting;
using NLog;
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    /// <summary>
    /// Coordinate the creation and reporting of a vulnerability given a specific rule and dataflow.
    /// </summary>
    public class ComposableTriggerAction : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ComposableTriggerAction));

        private readonly bool _checkDenylist;

        private readonly TriggerRule _rule;
        private readonly IBeforeTriggerEvaluation _beforeTriggerCondition;
        private readonly ITriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;

        public ComposableTriggerAction(TriggerRule rule,
                                       IBeforeTriggerEvaluation beforeTriggerEvaluationCondition,
                                       ITriggerEvaluator triggerEvaluator,
                                       ITriggerEventBuilder triggerEventBuilder,
                                       IThreadDataContainer threadDataContainer,
                                       IVulnerabilityReporter vulnerabilityReporter,
                                       IVulnerabilityExclusionManager exclusionManager,
                                       IStackTraceCache stackTraceCache,
                                       IVulnerabilityBuilder vulnerabilityBuilder)
        {
            _rule = rule;
            _beforeTriggerCondition = beforeTriggerEvaluationCondition;
            // Only the evaluator and event builder are checked here; the before-trigger condition
            // may be null and is then skipped in Execute.
            _triggerEvaluator = triggerEvaluator ?? throw new ArgumentNullException(nameof(triggerEvaluator));
            _triggerEventBuilder = triggerEventBuilder ?? throw new ArgumentNullException(nameof(triggerEventBuilder));
            _threadDataContainer = threadDataContainer;
            _stackTraceCache = stackTraceCache;
            _vulnerabilityBuilder = vulnerabilityBuilder;
            _exclusionManager = exclusionManager;
            _vulnerabilityReporter = vulnerabilityReporter;
            // Null and empty deny lists both leave this false, so Execute never reads
            // StackDenyList and never builds a stack trace for rules without one.
            _checkDenylist = rule.StackDenyList?.Length > 0;
        }

        public void Execute(ref DataflowContext context)
        {
            /*
             * First, make sure the current stacktrace is allowed.
             */
            if (_checkDenylist && _rule.StackDenyList.Matches(context.GetStackTrace(_stackTraceCache)))
            {
                return;
            }

            /*
             * A ComposableTriggerAction instance belongs to a specific RULE.
             * TrackingContext carries some state around for the evaluating the rule and for making a vulnerability.
             */

            // Pre-evaluate some contextual info about the trigger before attempting to evaluate if it is worthy.
            if (_beforeTriggerCondition?.ShouldCancelTrigger(ref context) == true)
            {
                return;
            }

            // Check if the sink matcher (currently [method-signature] + [call-stack-signature] AND the trigger-matcher-object-conditions (if any) are met.
            TrackingContext evaluationContext = new TrackingContext();
            // A fresh TrackingContext per call keeps one evaluation's state out of the next; the
            // exclusion check, event builder and vulnerability builder below all read what this
            // call leaves in it.
            bool isSatisfied = _triggerEvaluator.IsSatisfied(_rule, ref context, evaluationContext);
            if (!isSatisfied)
            {
                return;
            }

            /* Check if the Vulnerability has been excluded on the server.
             *
             * e.g. should we report this finding, or were we configured to disable it (temporarily or permanently)?
             */
            if (_exclusionManager.IsFindingExcluded(ref context, evaluationContext, _rule.Name))
            {
                return;
            }

            // Create the vulnerability event that will be used to construct the actual event for the server.
            // e.g. what is it, what caused it, source and sink activity, stack trace, etc (all vulnerability type specific implementation).
            AssessEvent triggerEvent = _triggerEventBuilder.Create(_rule, ref context, evaluationContext);
            // A null event from the builder means nothing is reported for this flow.
            if (triggerEvent == null)
            {
                return;
            }

            // Build the actual finding event to be sent as is to CS ADR.
            FindingSensors vulnerability = _vulnerabilityBuilder.Build(_rule.Name, triggerEvent, evaluationContext.PreviousTraces);
            // A null finding ends the call without sending anything.
            if (vulnerability == null)
            {
                return;
            }
            ReportVulnerability(vulnerability);
        }

        private void ReportVulnerability(FindingSensors vulnerability)
        {
            // Thread data is read when the finding is reported, so request and activity are those
            // of the current thread.
            IThreadData threadData = _threadDataContainer.ThreadData;

            // The lambda keeps the message from being formatted unless debug logging is on; a
            // missing request URI shows as "unknown".
            Logger.Debug(() => $"Dataflow Finding '{vulnerability.RuleId}' for {threadData.Request?.Uri ?? "unknown"}. Framework: {threadData.RequestActivity?.Framework}");

            _vulnerabilityReporter.SendFinding(vulnerability, threadData.Request, threadData.RequestActivity, VulnerabilitySource.InstrumentationRule);
        }

    }
}
