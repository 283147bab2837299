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
    /// <summary>
    /// ASP.NET header injection and unvalidated redirects have some hidden interdependencies we need to be careful about:
    /// 
    /// HttpResponse's add-header methods (which we hook using this callback) add the value we pass to HttpBaseHeaderCollection.set_HeaderValue(string, string)
    /// Which adds it to HttpBaseHeaderCollection._headers : ArrayList<HttpResponseHeader>
    /// 
    /// However, we also hook HttpHeaderCollection.SetHeader(string, string) to do the same callback handling.
    /// SliceNDice HttpHeaderCollection.SetHeader in ASP.NET which will be invoked after the aforementioned call, but only if:
    /// (1) !HttpResponse.HeadersWritten: meaning that headers are valid
    /// (2) !HttpRuntime.UsingIntegratedPipeline: basically, this means we are not using modern FX 4.5 features.
    /// Ultimately in this case the _headers list is concatenated into a header string and sent
    /// 
    /// In Integrated Pipeline mode, we do not hook HttpHeaderCollection.SetHeader but instead react to HttpResponse.UpdateNativeResponse,
    /// Ultimately in this case the _headers list is concatenated into a header string and sent
    /// 
    /// Furthermore, we also hook HttpResponse.set_RedirectLocation,
    /// which internally uses the same AddHeader method above. since it parses the URL before adding,
    /// A second parse might not be necessary but I thought we may want to be able to inspect it at the call site.
    ///
    /// * You can read more about this here
    /// http://referencesource.microsoft.com/#System.Web/HttpResponse.cs
    /// http://referencesource.microsoft.com/#System.Web/HttpHeaderCollection.cs
    /// http://referencesource.microsoft.com/#System.Web/HttpBaseHeaderCollection.cs
    /// http://referencesource.microsoft.com/#System.Web/Headers/HttpResponseHeader.cs
    /// http://referencesource.microsoft.com/#System.Web/Util/UrlPath.cs
    /// http://referencesource.microsoft.com/#System.Web/UnsafeIISMethods.cs
    ///  
    /// </summary>
    public class AspNetSetHeaderCallbackAction : IDataFlowAction
    {
        /// <summary>
        /// Both actions are built in the constructor and shared across calls; they hold no
        /// per-request state of their own.
        /// </summary>
        private readonly IDataFlowAction _headerInjectionTriggerAction;
        private readonly IDataFlowAction _unvalidatedRedirectTriggerAction;

        public const string CallbackRuleName = "AspNetSetHeaderCallbackAction";

        /// <summary>
        /// The same dependencies feed both rules, so findings from this hook share the request
        /// context and exclusion handling.
        /// </summary>
        public AspNetSetHeaderCallbackAction(
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);

            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);
        }

        /// <summary>
        /// Order matters only for reporting: header injection is reported before the redirect, and
        /// neither check stops the other.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        /// <summary>
        /// This redirect rule targets the three-argument SetHeader overload; the name, value and
        /// flag positions are 1, 2 and 3.
        /// </summary>
        private static IDataFlowAction CreateUnvalidatedRedirectTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            // Calls reached through UpdateNativeResponse are skipped via the stack denylist, so
            // headers flushed in Integrated Pipeline mode are not reported a second time.
            var redirectResponseHeader = new TriggerRule("unvalidated-redirect", new CommonRuleDetails("void System.Web.HttpHeaderCollection.SetHeader(System.String,System.String,System.Boolean)", true, "", false, false, null, null), new StackDenylist(new[] { "System.Web.HttpResponse.UpdateNativeResponse()" }), OperationType.None)
            {
                // Only the header value, argument 2, is matched for redirects; values tagged
                // CROSS_SITE are excluded.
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
            // LocationHeaderTriggerEvaluator narrows the match to location headers before the
            // default evaluation runs.
            return new ComposableTriggerAction(redirectResponseHeader, triggerTestFilter: null, triggerEvaluator: new LocationHeaderTriggerEvaluator(triggerEvaluator), triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }

        /// <summary>
        /// Header injection on SetHeader has the same UpdateNativeResponse denylist as the redirect
        /// rule, so flushes are not reported twice.
        /// </summary>
        private static IDataFlowAction CreateHeaderInjectionTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            var filters = new[] { "URL_ENCODED", "LIMITED_CHARS", "NO_CONTROL_CHARS" };

            // Set up HeaderInjection trait for 2-arg SetHeader call
            var headerInjectionResponseHeader = new TriggerRule("header-injection", new CommonRuleDetails("void System.Web.HttpHeaderCollection.SetHeader(System.String,System.String,System.Boolean)", true, "", false, false, null, null), new StackDenylist(new[] { "System.Web.HttpResponse.UpdateNativeResponse()" }), OperationType.None)
            {
                // OR connector: tainted data in either the header name or the value is enough to
                // raise a finding.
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

            // The plain evaluator is used here because injection matters for any header, not only
            // Location.
            return new ComposableTriggerAction(headerInjectionResponseHeader, triggerTestFilter: null, triggerEvaluator: triggerEvaluator, triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }
    }
}
