/*
 * Runs two checks on every intercepted two-argument System.Web.HttpResponse.AppendHeader call.
 * Header injection looks at both the header name and the value; unvalidated redirect looks only at
 * the value. Each check is built once in the constructor as a ComposableTriggerAction around its
 * own TriggerRule. The actions share the request context and the reporting services. Execute
 * passes one context through the header-injection action and then through the redirect action. The
 * shared evaluator is wrapped in a LocationHeaderTriggerEvaluator only for the redirect check.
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
    public class AspNetAppendHeaderCallbackAction : IDataFlowAction
    {
        /// <summary>
        /// Both actions are created once and reused for every intercepted call.
        /// </summary>
        private readonly IDataFlowAction _headerInjectionTriggerAction;
        private readonly IDataFlowAction _unvalidatedRedirectTriggerAction;

        /// <summary>
        /// This name is separate from the rule signature strings below, which name the hooked
        /// AppendHeader method.
        /// </summary>
        public const string CallbackRuleName = "AspNetAppendHeaderCallbackAction";

        public AspNetAppendHeaderCallbackAction(
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            // The factories do not depend on each other, so either may be built first. Both
            // receive the same evaluator instance.
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);

            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);
        }

        public void Execute(ref DataFlowContext context)
        {
            // Both actions get the context by ref, so any change the header-injection action makes
            // is what the redirect action sees. Reordering these calls can change that.
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        private static IDataFlowAction CreateUnvalidatedRedirectTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            // The signature string must match AppendHeader's two-string overload exactly for this
            // rule to describe the hooked call. Only argument 2, the header value, is checked. The
            // StackDenylist is built from null, so no caller frames are listed.
            var redirectResponseHeader = new TriggerRule("unvalidated-redirect", new CommonRuleDetails("void System.Web.HttpResponse.AppendHeader(System.String,System.String)", true, "", false, false, null, null), new StackDenylist(null), OperationType.None)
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
            // The redirect rule is the only one given the LocationHeaderTriggerEvaluator wrapper.
            return new ComposableTriggerAction(redirectResponseHeader, triggerTestFilter: null, triggerEvaluator: new LocationHeaderTriggerEvaluator(triggerEvaluator), triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }

        private static IDataFlowAction CreateHeaderInjectionTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            // The same filters array is used by both patterns below, so a change here affects the
            // name and value checks alike. OrConnector means a match on either argument is enough,
            // for example a tainted name with a constant value.
            var filters = new[] { "URL_ENCODED", "LIMITED_CHARS", "NO_CONTROL_CHARS" };

            // Set up HeaderInjection trait for 2-arg AppendHeader call
            var headerInjectionResponseHeader = new TriggerRule("header-injection", new CommonRuleDetails("void System.Web.HttpResponse.AppendHeader(System.String,System.String)", true, "", false, false, null, null), new StackDenylist(null), OperationType.None)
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

            // The unwrapped evaluator is passed here, so header-injection checks use
            // DefaultTriggerEvaluator directly.
            return new ComposableTriggerAction(headerInjectionResponseHeader, triggerTestFilter: null, triggerEvaluator: triggerEvaluator, triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }
    }
}
