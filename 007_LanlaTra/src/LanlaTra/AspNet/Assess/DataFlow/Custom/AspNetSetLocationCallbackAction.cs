using System;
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
    /// HttpResponse's add-header methods add the value we pass to HttpBaseHeaderCollection.set_HeaderValue(string, string)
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
    /// Furthermore, we also hook HttpResponse.set_RedirectLocation (which we hook using this callback),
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
    public class AspNetSetLocationCallbackAction : IDataFlowAction
    {
        /// <summary>
        /// Both actions hold setter-specific rules for the single RedirectLocation argument.
        /// </summary>
        private readonly IDataFlowAction _headerInjectionTriggerAction;
        private readonly IDataFlowAction _unvalidatedRedirectTriggerAction;

        public const string CallbackRuleName = "AspNetSetLocationCallbackAction";

        /// <summary>
        /// The constructor signature matches the other header callbacks so all of them can be
        /// registered the same way.
        /// </summary>
        public AspNetSetLocationCallbackAction(
            IRequestContext requestContext,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IStackTraceCache stackTraceCache,
            IVulnerabilityBuilder vulnerabilityBuilder,
            DefaultTriggerEvaluator triggerEvaluator,
            ITriggerEventBuilder triggerEventBuilder)
        {
            // The rules are created once and reused for every set_RedirectLocation call.
            _unvalidatedRedirectTriggerAction = CreateUnvalidatedRedirectTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);

            _headerInjectionTriggerAction = CreateHeaderInjectionTriggerRule(
                requestContext, vulnerabilityReporter, exclusionManager, vulnerabilityBuilder, triggerEvaluator, triggerEventBuilder, stackTraceCache);
        }

        /// <summary>
        /// Header injection in the location value is reported before the redirect check, and both
        /// always run.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            _headerInjectionTriggerAction.Execute(ref context);
            _unvalidatedRedirectTriggerAction.Execute(ref context);
        }

        /// <summary>
        /// The redirect rule watches argument 1, the new location string.
        /// </summary>
        private static IDataFlowAction CreateUnvalidatedRedirectTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            // No stack denylist is needed here; set_RedirectLocation is the entry point callers
            // use.
            var redirectResponseHeader = new TriggerRule("unvalidated-redirect", new CommonRuleDetails("void System.Web.HttpResponse.set_RedirectLocation(System.String)", true, "", false, false, null, null), new StackDenylist(null), OperationType.None)
            {
                Parameters = new[]
                {
                    TriggerRule.CreateObjectPattern("unvalidated-redirect",
                        position: 1,
                        verifyReflected: true,
                        filters: new[] { "LIMITED_CHARS", "SAFE_REDIRECT" },
                        shouldNotContain: Array.Empty<string>(),
                        possibleRedirect: true),
                },
            };
            // The default evaluator is used without the Location wrapper, because this setter
            // always sets the redirect location.
            return new ComposableTriggerAction(redirectResponseHeader, triggerTestFilter: null, triggerEvaluator: triggerEvaluator, triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }

        /// <summary>
        /// Builds the injection rule for the location value; a single pattern, so no connector is
        /// set.
        /// </summary>
        private static IDataFlowAction CreateHeaderInjectionTriggerRule(IRequestContext requestContext, IVulnerabilityReporter vulnerabilityReporter, IVulnerabilityExclusionManager exclusionManager, IVulnerabilityBuilder vulnerabilityBuilder, ITriggerEvaluator triggerEvaluator, ITriggerEventBuilder triggerEventBuilder, IStackTraceCache stackTraceCache)
        {
            // Any one of these filters on the value suppresses the header-injection finding.
            var filters = new[] { "URL_ENCODED", "LIMITED_CHARS", "NO_CONTROL_CHARS" };

            // Set up HeaderInjection trait for 1-arg set_RedirectLocation call
            var headerInjectionResponseHeader = new TriggerRule("header-injection", new CommonRuleDetails("void System.Web.HttpResponse.set_RedirectLocation(System.String)", true, "", false, false, null, null), new StackDenylist(null), OperationType.None)
            {
                Parameters = new[]
                {
                    // we are inspecting the location value for being injected
                    TriggerRule.CreateObjectPattern("header-injection",
                        position: 1,
                        verifyReflected: true,
                        filters: filters,
                        shouldNotContain: Array.Empty<string>()),
                },
            };

            // The plain evaluator is used because the setter's only argument is always a header
            // value.
            return new ComposableTriggerAction(headerInjectionResponseHeader, triggerTestFilter: null, triggerEvaluator: triggerEvaluator, triggerEventBuilder: triggerEventBuilder, requestContext: requestContext, vulnerabilityReporter: vulnerabilityReporter, exclusionManager: exclusionManager, stackTraceCache, vulnerabilityBuilder);
        }
    }
}
