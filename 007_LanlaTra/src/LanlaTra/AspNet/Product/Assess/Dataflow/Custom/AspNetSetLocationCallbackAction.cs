namespace LanlaTra.AspNet.Product.Assess.Dataflow.Custom
{
    using System;
    using DalteNo.Policy;
    using DalteNo.Policy.Dataflow;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Instrumentation.Policy.Dataflow;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Dataflow.Analysis.Contexts;
    using LanlaTra.Product.Assess.Dataflow.Trigger;
    using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
    using LanlaTra.Product.Assess.Reporting;
    using LanlaTra.AspNet.Framework;

    /// <summary>
    /// Implements a special AfterMethodCallback for System.Web.HttpResponse#setRedirectLocation.<br />
    /// AfterMethodCallbacks are invoked whenever the instrumented method returns,
    ///  regardless of its returned value, or thrown Exception.<br /><br />
    /// Implements an interceptor for "unvalidated-redirect" and "header-injection" in AspNet.<br />
    /// It's setup like this because the AFTER method callback for setRedirectLocation handles these two cases.
    /// </summary>
    public class AspNetSetLocationCallbackAction : IDataflowAction
    {
        /// <summary>
        /// Named so the instrumentation policy can refer to this combined callback by a single rule
        /// name.
        /// </summary>
        public const string CallbackRuleName = "AspNetSetLocationCallbackAction";

        private readonly IDataflowAction _unvalidatedRedirectTriggerAction;

        private readonly IDataflowAction _headerInjectionTriggerAction;

        public AspNetSetLocationCallbackAction(
            IThreadDataContainer threadDataContainer, 
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager, 
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                vulnerabilityBuilder,
                triggerEvaluator,
                triggerEventBuilder,
                stackTraceCache
            );

            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                vulnerabilityBuilder,
                triggerEvaluator,
                triggerEventBuilder,
                stackTraceCache
            );
        }
        
        /// <summary>
        /// Both actions receive the same context by reference, so anything the header-injection
        /// action changes in it is visible to the redirect action that runs second.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        /// <summary>
        /// Builds a log-only trigger that fires when an untrusted string reaches the
        /// RedirectLocation setter without the redirect-safety tags.
        /// </summary>
        private static IDataflowAction CreateUnvalidatedRedirectTriggerRule(
            IThreadDataContainer threadDataContainer, 
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder,
            ITriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            IStackTraceCache stackTraceCache) 
        {

            const string ruleName = "unvalidated-redirect";
            // Index 1 selects the string passed to the setter. The value counts as safe only if it
            // carries every listed tag, and reaching this call adds no tags of its own.
            var parameter = TriggerRule.CreateObjectPattern(
                ruleName,
                index: 1,
                isTrackingTarget: true,
                requiredTags: new[] { EventTag.LimitedChars, EventTag.SafeRedirect },
                propagatedTags: Array.Empty<EventTag>(),
                traceTarget: true
            );

            var rule = new TriggerRule(
                ruleName,
                new CommonRuleDetails(
                    methodSignature: "void System.Web.HttpResponse.set_RedirectLocation(System.String)",
                    isLogOnly: true,
                    message: string.Empty,
                    stripDirectories: false,
                    captureRequestMetadata: false,
                    originalRuleName: null,
                    preReportActions: null,
                    resultAction: null
                ),
                new StackDenylist(null),
                OperationType.None
            )
            {
                Parameters = new[] { parameter }
            };

            return new ComposableTriggerAction(
                rule,
                context: null,
                triggerEvaluator,
                triggerEventBuilder,
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                stackTraceCache,
                vulnerabilityBuilder
            );
        }

        /// <summary>
        /// Builds a log-only trigger on the same setter that flags values lacking the encoding or
        /// control-character tags.
        /// </summary>
        private static IDataflowAction CreateHeaderInjectionTriggerRule(
            IThreadDataContainer threadDataContainer,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder,
            ITriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder,
            IStackTraceCache stackTraceCache)
        {
            const string ruleName = "header-injection";
            // Header injection needs a different set of tags than the redirect check, because a
            // redirect-safe value can still hold characters that are unsafe in a header.
            var parameter = TriggerRule.CreateObjectPattern(
                ruleName,
                index: 1,
                isTrackingTarget: true,
                requiredTags: new[] { EventTag.UrlEncoded, EventTag.LimitedChars, EventTag.NoControlChars },
                propagatedTags: Array.Empty<EventTag>(),
                traceTarget: false
            );

            var rule = new TriggerRule(
                ruleName,
                new CommonRuleDetails(
                    methodSignature: "void System.Web.HttpResponse.set_RedirectLocation(System.String)",
                    isLogOnly: true,
                    message: string.Empty,
                    stripDirectories: false,
                    captureRequestMetadata: false,
                    originalRuleName: null,
                    preReportActions: null,
                    resultAction: null
                ),
                new StackDenylist(null),
                OperationType.None
            )
            {
                Parameters = new[] { parameter }
            };

            return new ComposableTriggerAction(
                rule,
                context: null,
                triggerEvaluator,
                triggerEventBuilder,
                threadDataContainer,
                vulnerabilityReporter,
                exclusionManager,
                stackTraceCache,
                vulnerabilityBuilder
            );
        }
    }
}
