/*
 * Runs a trigger rule on an intercepted data-flow call as a chain of checks and reports a finding
 * only when every check passes. Execute first drops calls whose stack trace matches the rule's
 * deny list, then lets an optional pre-condition cancel the trigger, then asks the evaluator
 * whether the rule is satisfied. The evaluator fills a fresh TrackingContext that the exclusion
 * check, the event builder and the vulnerability builder then read. Any negative answer or null
 * result ends the call silently. Only a built vulnerability reaches the reporter, together with
 * the current thread's request data.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    using System;

    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Intercept;
    using LanlaTra.Instrumentation.Policy.DataFlow;
    using LanlaTra.Product.Assess.DataFlow.Crypto.Builders;
    using LanlaTra.Product.Assess.DataFlow.Tracking;
    using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
    using LanlaTra.Product.Assess.DataFlow.Trigger.Preconditions;
    using LanlaTra.Product.Assess.Reporting;
    using LanlaTra.Model.Light;
    using LanlaTra.Model.Trace;
    using NLog;
    using Common.Logs;

    public class ComposableTriggerAction : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ComposableTriggerAction");
        private readonly TriggerRule _rule;
        private readonly IBeforeTriggerEvaluation _beforeTriggerCondition;
        private readonly ITriggerEvaluator _triggerEvaluator;
        private readonly ITriggerEventBuilder _triggerEventBuilder;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;
        /// <summary>
        /// Computed once in the constructor, so calls whose rule has no deny list entries never
        /// capture a stack trace.
        /// </summary>
        private readonly bool _checkDenylist;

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
            // Only the evaluator and the event builder are checked here. The pre-condition may be
            // null because Execute reaches it through ?., and any other null dependency fails only
            // when Execute reaches it.
            _triggerEvaluator = triggerEvaluator ?? throw new ArgumentNullException(nameof(triggerEvaluator));
            _triggerEventBuilder = triggerEventBuilder ?? throw new ArgumentNullException(nameof(triggerEventBuilder));
            _threadDataContainer = threadDataContainer;
            _vulnerabilityReporter = vulnerabilityReporter;
            _stackTraceCache = stackTraceCache;
            _exclusionManager = exclusionManager;
            _vulnerabilityBuilder = vulnerabilityBuilder;

            var stackDenyList = rule.StackDenyList;
            _checkDenylist = stackDenyList != null && stackDenyList.Length > 0;
        }

        public void Execute(ref DataFlowContext context)
        {
            // The stack trace is fetched through the cache only when the deny list has entries; a
            // match drops the call before any evaluation.
            if (_checkDenylist && _rule.StackDenyList.Matches(context.GetStackTrace(_stackTraceCache)))
            {
                return;
            }

            // The `is true` test lets a null condition or a false answer fall through to
            // evaluation.
            if (_beforeTriggerCondition?.ShouldCancelTrigger(ref context) is true)
            {
                return;
            }

            // A new context is made for each call: the evaluator fills it, and the later steps
            // read it, including PreviousTraces for the vulnerability builder.
            var trackingContext = new TrackingContext();
            if (!_triggerEvaluator.IsSatisfied(_rule, ref context, trackingContext))
            {
                return;
            }

            // Exclusion is checked after the rule is satisfied, so the tracking data is available
            // to it, and before any event is built.
            if (_exclusionManager.IsFindingExcluded(ref context, trackingContext, _rule.Name))
            {
                return;
            }

            var assessEvent = _triggerEventBuilder.Create(_rule, ref context, trackingContext);
            // A null event, like a null vulnerability below, means there is nothing to report, so
            // the call ends without logging.
            if (assessEvent is null)
            {
                return;
            }

            var vulnerability = _vulnerabilityBuilder.Build(_rule.Name, assessEvent, trackingContext.PreviousTraces);
            if (vulnerability is null)
            {
                return;
            }
            // Don't make a high level call if there's no vulnerability to report
            ReportVulnerability(vulnerability);
        }

        private void ReportVulnerability(FindingSensors vulnerability)
        {
            // Thread data is read at report time. When Request is null, the log shows "unknown"
            // and the reporter receives null.
            var threadData = _threadDataContainer.ThreadData;

            Logger.Debug(() => $"Dataflow Finding '{vulnerability.RuleId}' for {threadData.Request?.Uri ?? "unknown"}. Framework: {threadData.RequestActivity?.Framework}");
            _vulnerabilityReporter.SendFinding(vulnerability, threadData.Request, threadData.RequestActivity, VulnerabilitySource.InstrumentationRule);
        }
    }
}
