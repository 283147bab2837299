/*
 * Runs two checks on every intercepted two-argument System.Web.HttpResponse.AddHeader call: header
 * injection over both the header name and the value, and unvalidated redirect over the value
 * alone. The constructor builds each check once as a ComposableTriggerAction around its own
 * TriggerRule. Both actions share the request context, reporter, exclusion manager, stack trace
 * cache and vulnerability builder. Execute hands the same context to the header-injection action
 * first and the redirect action second. Only the redirect rule wraps the shared evaluator in a
 * LocationHeaderTriggerEvaluator.
 */
using System;
using LanlaTra.AspNet.Assess.DataFlow.Trigger.UnvalidatedRedirect;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.AspNet.Assess.DataFlow.Custom
{
    public class AspNetAddHeaderCallbackAction : IDataFlowAction
    {
        /// <summary>
        /// Both actions are built once per instance and reused on every Execute call.
        /// </summary>
        private readonly IDataFlowAction _headerInjectionTriggerAction;
        private readonly IDataFlowAction _unvalidatedRedirectTriggerAction;

        public const string CallbackRuleName = "AspNetAddHeaderCallbackAction";

        public AspNetAddHeaderCallbackAction(
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            // The two factories are independent of each other, so their construction order has no
            // effect. Both receive the same DefaultTriggerEvaluator instance.
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);

            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);
        }

        public void Execute(ref DataFlowContext context)
        {
            // The context is passed by ref to both actions, so whatever the first action writes
            // into it is what the second sees. Keep the order unless both actions are known to
            // leave it untouched.
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        private static IDataFlowAction CreateUnvalidatedRedirectTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            // The rule has a single pattern, on argument 2, which is the header value. Argument 1
            // is the name. The StackDenylist is given null, so no caller frames are listed for
            // this rule.
            var redirectResponseHeader = new TriggerRule("unvalidated-redirect", new CommonRuleDetails("void System.Web.HttpResponse.AddHeader(System.String,System.String)", true, "", false, false, null, null), new StackDenylist(null), OperationType.None)
            {
                Parameters = new[]
                {
                    TriggerRule.CreateObjectPattern("unvalidated-redirect",
                        position: 2,
                        verifyReflected: true,
                        filters: new[] { "LIMITED_CHARS", "SAFE_REDIRECT" },
                        shouldNotContain: new[] { "CROSS_SITE" },
                        possibleRedirect: true),
                },
            };
            // The wrapped evaluator is used here only; the header-injection rule below gets the
            // shared evaluator unwrapped.
            return new ComposableTriggerAction(redirectResponseHeader, triggerTestFilter: null, triggerEvaluator: new LocationHeaderTriggerEvaluator(triggerEvaluator), triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }

        private static IDataFlowAction CreateHeaderInjectionTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            // One filters array serves both patterns below, so editing it changes the name check
            // and the value check together. OrConnector lets the rule fire when either argument
            // matches, for example a tainted header name paired with a constant value.
            var filters = new[] { "URL_ENCODED", "LIMITED_CHARS", "NO_CONTROL_CHARS" };

            // Set up HeaderInjection trait for 2-arg AddHeader call
            var headerInjectionResponseHeader = new TriggerRule("header-injection", new CommonRuleDetails("void System.Web.HttpResponse.AddHeader(System.String,System.String)", true, "", false, false, null, null), new StackDenylist(null), OperationType.None)
            {
                Connector = PatternConnector.OrConnector,
                Parameters = new[]
                {
                    // we are inspecting both the header name as well as the header value for being injected
                    TriggerRule.CreateObjectPattern("header-injection",
                        position: 1,
                        verifyReflected: true,
                        filters: filters,
                        shouldNotContain: Array.Empty<string>()),
                    TriggerRule.CreateObjectPattern("header-injection",
                        position: 2,
                        verifyReflected: true,
                        filters: filters,
                        shouldNotContain: Array.Empty<string>()),
                },
            };

            // The evaluator is passed as given, so header-injection evaluation uses
            // DefaultTriggerEvaluator directly.
            return new ComposableTriggerAction(headerInjectionResponseHeader, triggerTestFilter: null, triggerEvaluator: triggerEvaluator, triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }
    }
}
