using System;
using LanlaTra.Sensors.Common;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using TelrarioUtilities = DalteNo.Utilities;
using Logging = DalteNo.Logs.Logging;
using DFSensors = DalteNo.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Runs one trigger rule for a call in this order: stack blacklist, precondition, evaluation,
    /// exclusion, event build, finding build, report. Each step can stop the report.
    /// </summary>
    public class ComposableTriggerAction : IDataFlowAction
    {
        private readonly DFSensors.TriggerRule _rule;
        private readonly Preconditions.IBeforeTriggerEvaluation _beforeTriggerCondition;
        private readonly ITriggerEvaluator _triggerEvaluator;
        private readonly Builders.ITriggerEventBuilder _triggerEventBuilder;
        private readonly IRequestContext _requestContext;
        private readonly IAssessContext _assessContext;
        private readonly Reporting.IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly Model.Trace.IStackTraceCache _stackTraceCache;
        private readonly Builders.IVulnerabilityBuilder _vulnerabilityBuilder;
        private readonly bool _checkBlacklist;

        public ComposableTriggerAction(
            DFSensors.TriggerRule rule,
            Preconditions.IBeforeTriggerEvaluation beforeTriggerEvaluationCondition,
            ITriggerEvaluator triggerEvaluator,
            Builders.ITriggerEventBuilder triggerEventBuilder,
            IRequestContext requestContext,
            IAssessContext assessContext,
            Reporting.IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            Model.Trace.IStackTraceCache stackTraceCache,
            Builders.IVulnerabilityBuilder vulnerabilityBuilder)
        {
            _rule = rule;
            _beforeTriggerCondition = beforeTriggerEvaluationCondition;
            _triggerEvaluator = triggerEvaluator
                ?? throw new ArgumentNullException(nameof(triggerEvaluator));
            _triggerEventBuilder = triggerEventBuilder
                ?? throw new ArgumentNullException(nameof(triggerEventBuilder));
            _requestContext = requestContext;
            _assessContext = assessContext;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _stackTraceCache = stackTraceCache;
            _vulnerabilityBuilder = vulnerabilityBuilder;

            // Computed once so calls on rules without a blacklist skip the stack trace capture.
            _checkBlacklist =
                (rule.StackBlacklist is object) &&
                (rule.StackBlacklist.Length > 0);
        }

        public void Execute(
            ref DataFlowContext context)
        {
            // Runs first because a blacklisted stack stops the trigger before any evaluation side
            // effects happen.
            if (_checkBlacklist)
            {
                //get last line of stack trace, normalize as much as possible

                var lastStackLine = context.GetStackTrace(_stackTraceCache);

                if (_rule.StackBlacklist.Matches(lastStackLine))
                {
                    return;
                }
            }

            // A missing precondition never cancels the trigger.
            if (_beforeTriggerCondition?.ShouldCancelTrigger(ref context) ?? false)
            {
                // If this evaluator says we should cancel the event, then
                // we don't check the rest of the rule.
                return;
            }

            // Scope: it's important that when the event completes and the
            // request is finished, any dataflow events that rely on
            // scoping are no longer valid.
            //
            // Performance: There's a measurable perf impact (NodeGoat) to
            // tracking every method call. Given most rules do not have
            // Scoped: true, we conditionally apply the scoper.
            using (ScopeHelper scopeHelper = new ScopeHelper(
                _assessContext,
                !_rule.IsScoped))
            {
                // Trigger evaluation has side effects which we use to track
                // the event later. So, the evaluator needs to share its
                // context with us.
                Tracking.TrackingContext tracking = new Tracking.TrackingContext();
                if (!_triggerEvaluator.IsSatisfied(
                    _rule,
                    ref context,
                    tracking))
                {
                    return;
                }

                // Exclusion is checked after evaluation because it reads the traces the evaluator
                // stored in tracking.
                if (_exclusionManager.IsFindingExcluded(ref context, tracking, _rule.Name))
                {
                    return;
                }

                Model.Trace.AssessEvent assessEvent = _triggerEventBuilder.Create(
                    _rule,
                    ref context,
                    tracking);

                if (assessEvent is null)
                {
                    // Sometimes we can't create an AssessEvent because
                    // there's no top event from which to copy tagRanges,
                    // eventType, etc.
                    return;
                }

                Model.Trace.FindingSensors vulnerability = _vulnerabilityBuilder.Build(
                   _rule.Name,
                   assessEvent,
                   tracking.PreviousTraces);

                if (vulnerability is null)
                {
                    // This means that a bypass occurred during a preliminary check of a vulnerability.
                    return;
                }

                ReportVulnerability(vulnerability);
            }
        }

        private void ReportVulnerability(
            Model.Trace.FindingSensors vulnerability)
        {
            // The request may be null; the log then prints "unknown", but the reporter still
            // receives the null request.
            var request = _requestContext.Current;

            Logging.LogDebug(() =>
            {
                return "Dataflow Finding '" + vulnerability.RuleId + "' for " +
                    (request?.Uri ?? "unknown") +
                    ". Framework: " + request?.Activity?.Framework;
            });

            _vulnerabilityReporter.SendFinding(
                request,
                vulnerability);
        }
    }
}
