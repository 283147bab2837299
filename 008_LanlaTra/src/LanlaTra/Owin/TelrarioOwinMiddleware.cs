/*
 * Wraps each OWIN request in a chain of analysis steps that run in a fixed order before the
 * application's own handler. The constructor composes this chain once: a decision step, then
 * request-context setup, then the assess, protect and header-interception middlewares, then a
 * scope step, and finally the next OWIN component. Every step receives the same context, the
 * capture decision and the downstream app delegate, and passes them on by calling the next step.
 * The shared request context and propagator scope are set for analyzed requests and reset when
 * each request finishes. A blocked attack ends the chain without propagating an exception to the
 * host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Contracts;
using DalteNo.Logs;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Owin.Assess;
using LanlaTra.Owin.Protect;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using Microsoft.Owin;
using NLog;

namespace LanlaTra.Owin
{
    public class TelrarioOwinMiddleware
    {
        private readonly IRequestContext _requestContext;
        private readonly IOwinRequestAnalysisDecider _requestAnalysisDecider;
        private readonly RequestAnalysisScopeHelper _requestAnalysisScopeHelper;
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IPropagatorScope _propagatorScope; // assess

        /// <summary>
        /// Composed delegate for the whole chain, built once in the constructor and shared by every
        /// request.
        /// </summary>
        private readonly NextAnalysisDelegate _pipeline;
        private readonly bool _protectEnabled;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioOwinMiddleware));

        public TelrarioOwinMiddleware(IConfiguration config,
                                      IRequestContext requestContext,
                                      IOwinRequestAnalysisDecider requestAnalysisDecider,
                                      IInterceptHeadersAnalysisMiddleware interceptHeadersAnalysisMiddleware,
                                      IProtectAnalysisMiddleware protectAnalysisMiddleware,
                                      IAssessAnalysisMiddleware assessAnalysisMiddleware,
                                      RequestAnalysisScopeHelper requestAnalysisScopeHelper,
                                      IProfilerStepFactory profilerStepFactory,
                                      IPropagatorScope propagatorScope)
        {
            //services
            this._requestContext = requestContext;

            this._requestAnalysisDecider = requestAnalysisDecider;
            this._requestAnalysisScopeHelper = requestAnalysisScopeHelper;
            this._profilerStepFactory = profilerStepFactory;
            this._propagatorScope = propagatorScope;

            // Read once at construction, so a later change to protect.enable does not affect this
            // instance.
            this._protectEnabled = config.GetBoolValue("protect.enable");

            // wrap our pipeline delegates with this method to get "Parent" telemetry at the TelrarioOwinMiddleware_Pipeline_ operation level.
            // wrap them in the reverse order of execution.
            // define our pipeline endpoint
            this._pipeline = (context, decision, app) => app(context.Environment);
            // Each call wraps the previous delegate, so the last step added runs first. The run
            // order is decision, request context, Assess, Protect, InterceptHeaders, scope, then
            // the next OWIN component via context.Environment.
            this._pipeline = AddParentPipelineStep(nameof(StartRequestAnalysisScope), this._pipeline, next => (context, decision, app) => StartRequestAnalysisScope(next, context, decision, app));
            this._pipeline = AddParentPipelineStep("InterceptHeadersMiddleware", this._pipeline, next => (context, decision, app) => interceptHeadersAnalysisMiddleware.Process(next, context, decision, app));
            this._pipeline = AddParentPipelineStep("ProtectMiddleware", this._pipeline, next => (context, decision, app) => protectAnalysisMiddleware.Process(next, context, decision, app));
            this._pipeline = AddParentPipelineStep("AssessMiddleware", this._pipeline, next => (context, decision, app) => assessAnalysisMiddleware.Process(next, context, decision, app));
            this._pipeline = AddParentPipelineStep(nameof(SetupRequestContext), this._pipeline, next => (context, decision, app) => SetupRequestContext(next, context, decision, app));
            // This step is given no decision parameter; it replaces the default decision from
            // InvokeCore with its own.
            this._pipeline = AddParentPipelineStep(nameof(SetupResponseCaptureDecision), this._pipeline, next => (context, decision, app) => SetupResponseCaptureDecision(next, context, app));
        }

        /// <summary>
        /// Entry point of the middleware.
        /// </summary>
        public async Task Invoke(Func<IDictionary<string, object>, Task> next, IDictionary<string, object> context)
        {
            // The correlation scope lasts for the whole awaited pipeline, so log entries from
            // every step share one correlation.
            using (LoggingContext.CreateCorrelationScope())
            {
                await InvokeCore(next, context);
            }
        }

        private async Task InvokeCore(Func<IDictionary<string, object>, Task> next, IDictionary<string, object> context)
        {
            try
            {
                var ctxWrapper = new OwinContext(context);
                // The default decision is only a placeholder until the first step computes the
                // real one.
                await _pipeline(ctxWrapper, default(ResponseCaptureDecision), next);
            }
            catch (AttackBlockedException)
            {
                // don't rethrow, this gets handled in our Protect Sensor, and we want to "handle" the blocked attack.
            }
        }

        /// Setup Response Capture
        private async Task SetupResponseCaptureDecision(NextAnalysisDelegate next, IOwinContext context, Func<IDictionary<string, object>, Task> app)
        {
            var request = context.Request;
            // Decides whether the request is analyzed and whether its response body is captured;
            // every later step receives this result.
            var responseCaptureDecision = _requestAnalysisDecider.Decide(request);

            Logger.Debug(() => $"{nameof(Invoke)}: " +
                $"Request Start - Url: {request.Method} {request.Path}. " +
                $"ShouldBeAnalyzed: {responseCaptureDecision.ShouldAnalyzeRequest}. " +
                $"ShouldCaptureResponse: {responseCaptureDecision.ShouldCaptureResponseBody}");

            try
            {
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                // Runs even when a later step throws, so the end of the request is logged with
                // whatever status code the response holds.
                var response = context.Response;
                Logger.Debug(() => $"{nameof(Invoke)}: " +
                    $"Request End - Url: {request.Path}.  " +
                    $"Response - ({response.StatusCode}).");
            }
        }

        /// <summary>
        /// Creates the request context for requests that are analyzed.
        /// </summary>
        private async Task SetupRequestContext(NextAnalysisDelegate next, IOwinContext context, ResponseCaptureDecision responseCaptureDecision, Func<IDictionary<string, object>, Task> app)
        {
            // Only analyzed requests get request data; others run the rest of the chain with no
            // current request context set.
            if (responseCaptureDecision.ShouldAnalyzeRequest)
            {
                var requestData = await CreateRequestContext(context.Request);
                _requestContext.SetCurrent(requestData);
            }

            try
            {
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                // Cleared for every request, analyzed or not, so data from this request cannot
                // carry into the next one on the same context.
                _requestContext.SetCurrent(null);

                // A flag left set by code deeper in the chain is forced back to false here and
                // reported as a warning, rather than leaking into the next request.
                if (_propagatorScope.IsInsideAsyncLocalScope)
                {
                    _propagatorScope.IsInsideAsyncLocalScope = false;
                    Logger.Warn("Request ended with AsyncLocal propagator scope in an invalid scoped state.");
                }

                if (_propagatorScope.IsInThreadStaticScope)
                {
                    _propagatorScope.IsInThreadStaticScope = false;
                    Logger.Warn("Request ended with ThreadStatic propagator scope in an invalid scoped state.");
                }
            }
        }

        private Task<RequestData> CreateRequestContext(IOwinRequest httpRequest)
        {
            // Protect state is attached only when protect is enabled; otherwise RequestData is
            // built with a null protect context.
            var isProtect = this._protectEnabled;
            ProtectContext protectContext = null;
            if (isProtect)
            {
                protectContext = ProtectAnalysisMiddleware.SetProtectContext(httpRequest);
            }

            var httpMethod = httpRequest.Method;
            var httpScheme = httpRequest.Scheme;
            var httpProtocol = httpRequest.Protocol.GetVersionFromServerProtocol();
            // A missing local port becomes 0.
            var localPort = httpRequest.LocalPort.GetValueOrDefault();
            var queryString = httpRequest.QueryString.HasValue ? httpRequest.QueryString.Value : "";
            // The OWIN query string may begin with "?". For example, "?a=1&b=2" is stored as
            // "a=1&b=2".
            if (queryString.StartsWith("?", StringComparison.Ordinal))
            {
                queryString = queryString.Remove(0, 1);
            }

            var urlPath = httpRequest.Path.Value;
            // Both dictionaries compare keys case-insensitively, so header names differing only in
            // case map to one entry.
            var requestHeaders = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var newHeaders = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); // new headers dictionary

            // Copy request headers to new dictionary, convert string[] to Lists
            if (httpRequest.Headers != null && httpRequest.Headers.Count > 0)
            {
                foreach (var key in httpRequest.Headers.Keys)
                {
                    // Comma-separated header values are split into separate entries. For example,
                    // "Accept: a, b" yields ["a", "b"].
                    IList<string> headerValues = httpRequest.Headers.GetCommaSeparatedValues(key);
                    // A List result is reused as is; any other IList is copied into a new List so
                    // that every entry has the same type.
                    List<string> newHeadersList = headerValues as List<string>;
                    if (newHeadersList != null)
                    {
                        // GetOrAdd keeps the first value stored for a key, so a later key equal
                        // under the case-insensitive comparer does not replace it.
                        newHeaders.GetOrAdd(key, (k) => newHeadersList);
                    }
                    else
                    {
                        newHeaders.GetOrAdd(key, (k) => new List<string>(headerValues));
                    }
                }
            }

            var exchangeProperties = new ConcurrentDictionary<string, object>();
            var requestActivity = RequestActivity.CreateActivity(httpMethod, urlPath);

            // The work is synchronous, so the result is wrapped in a Task that has already
            // completed.
            return Task.FromResult(new RequestData(httpMethod, localPort, httpScheme, httpProtocol, urlPath, queryString, requestHeaders, newHeaders, exchangeProperties, requestActivity, protectContext));

        }

        private NextAnalysisDelegate AddParentPipelineStep(string stepName, NextAnalysisDelegate pipeline, Func<NextAnalysisDelegate, NextAnalysisDelegate> middleware)
        {
            // The middleware factory is applied once, at construction, not on each request.
            var next = middleware(pipeline);
            return (context, decision, app) =>
            {
                // The step's Task is returned without being awaited. The profiler step is
                // therefore disposed when next returns, which for an async step is at its first
                // incomplete await.
                using (this._profilerStepFactory.CreateStep($"TelrarioOwinMiddleware_Pipeline_" + stepName))
                {
                    return next(context, decision, app);
                }
            };
        }

        private async Task StartRequestAnalysisScope(NextAnalysisDelegate next, IOwinContext context, ResponseCaptureDecision responseCaptureDecision, Func<IDictionary<string, object>, Task> app)
        {
            // Times the rest of the chain, including the application's own handler, under a label
            // made from the HTTP method and path.
            using (this._profilerStepFactory.CreateStep($"User Code {context.Request.Method} {context.Request.Path}"))
            {
                // The assess scope is opened with the request's decision and closed only after the
                // downstream app's Task completes.
                using (this._requestAnalysisScopeHelper.StartAssessRequestScope(responseCaptureDecision))
                {
                    await next(context, responseCaptureDecision, app);
                }
            }
        }
    }
}
