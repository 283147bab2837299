/*
 * Runs each OWIN request through a fixed chain of analysis steps before handing it to the next
 * OWIN component. The constructor builds the chain once by wrapping each new step around the
 * previous one, so the step added last runs first. At run time the request is decided on, gets its
 * per-request thread data, passes through assess, protect and header interception, and opens the
 * profiling and assess scopes before the downstream application runs. Thread data and propagator
 * scope flags are shared state, and they are cleared after each request. A blocked attack ends the
 * request without an exception reaching the host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Owin.Product.Assess;
using LanlaTra.Owin.Product.Protect;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using Microsoft.Owin;
using NLog;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// A single instance serves every request, because the composed delegate chain and the enable
    /// flags are fixed at construction.
    /// </summary>
    public class TelrarioOwinMiddleware
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelrarioOwinMiddleware");
        /// <summary>
        /// Outermost delegate of the chain built in the constructor; each request enters here
        /// through InvokeCore.
        /// </summary>
        private readonly NextAnalysisDelegate _pipeline;

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IOwinRequestAnalysisDecider _requestAnalysisDecider;
        private readonly RequestAnalysisScopeHelper _requestAnalysisScopeHelper;
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IPropagatorScope _propagatorScope;
        private readonly IProtectContextFactory _protectContextFactory;
        private readonly ITraceMapFactory _traceMapFactory;

        /// <summary>
        /// Read once from configuration, so a change to these settings has no effect on an existing
        /// instance.
        /// </summary>
        private readonly bool _protectEnabled;
        private readonly bool _assessEnabled;
        /// <summary>
        /// Used only to split the X-Forwarded-For header into separate entries.
        /// </summary>
        private static readonly char[] XForwardedHeaderSeparator = {','};

        /**
         * The ordering of the middleware in the following constructor is purposeful.
         * The InterceptHeadersAnalysisMiddleware emplaced In the pipeline first removes all incoming
         * X-Telrario- and Content-Length headers from the input headers as they are sent in.
         * The sensor will then, if it chooses, append its own X-Telrario- and Content-Length
         * headers as specified by the user.
         * Because the sensor appends, we cannot perform header deletion on/after the sensor.
         * 
         * The UserCodeProfiler must be after the ProtectMiddleware so that protect events are tracked
         */
        public TelrarioOwinMiddleware(IConfiguration config, 
            IThreadDataContainer threadDataContainer,
            IOwinRequestAnalysisDecider requestAnalysisDecider,
            IInterceptHeadersAnalysisMiddleware interceptHeadersAnalysisMiddleware,
            IProtectAnalysisMiddleware protectAnalysisMiddleware,
             IAssessAnalysisMiddleware assessAnalysisMiddleware,
            RequestAnalysisScopeHelper requestAnalysisScopeHelper,
            IProfilerStepFactory profilerStepFactory,
            IPropagatorScope propagatorScope,
            IProtectContextFactory protectContextFactory,
            ITraceMapFactory traceMapFactory
            )
        {
            _threadDataContainer = threadDataContainer;
            _requestAnalysisDecider = requestAnalysisDecider;
            _requestAnalysisScopeHelper = requestAnalysisScopeHelper;
            _profilerStepFactory = profilerStepFactory;
            _propagatorScope = propagatorScope;
            _protectContextFactory = protectContextFactory;
            _traceMapFactory = traceMapFactory;

            _protectEnabled = config.GetBoolValue("protect.enable");
            _assessEnabled = config.GetBoolValue("assess.enable");

            // Innermost step: it passes the raw environment dictionary to the downstream OWIN
            // application and ends the chain.
            NextAnalysisDelegate pipeline =
                (context, decision, app) => app(context.Environment);

            // Each later call wraps the current chain, so execution runs in reverse order of these
            // calls: SetupResponseCaptureDecision, SetupRequestContext, Assess, Protect,
            // InterceptHeaders, StartRequestAnalysisScope, then the application.
            pipeline = AddParentPipelineStep("StartRequestAnalysisScope", pipeline,
                next => (context, decision, app) => StartRequestAnalysisScope(next, context, decision, app));

            pipeline = AddParentPipelineStep("InterceptHeadersMiddleware", pipeline,
                next => (context, decision, app) =>
                interceptHeadersAnalysisMiddleware.Process(next, context, decision, app));

            pipeline = AddParentPipelineStep("ProtectMiddleware", pipeline,
                next => (context, decision, app) =>
                protectAnalysisMiddleware.Process(next, context, decision, app));

            pipeline = AddParentPipelineStep("AssessMiddleware", pipeline,
                next => (context, decision, app) =>
                assessAnalysisMiddleware.Process(next, context, decision, app));

            // Runs before the assess and protect middleware, so the thread data they may read is
            // already set.
            pipeline = AddParentPipelineStep("SetupRequestContext", pipeline,
                next => (context, decision, app) => SetupRequestContext(next, context, decision, app));

            // Added last, so it runs outermost; its lambda ignores the incoming decision and
            // computes the real one.
            pipeline = AddParentPipelineStep("SetupResponseCaptureDecision", pipeline,
                next => (context, decision, app) => SetupResponseCaptureDecision(next, context, app));

            _pipeline = pipeline;
        }

        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "MapCreator object needs to remain open for the life of the task")]
        public async Task Invoke(Func<IDictionary<string, object>, Task> next, IDictionary<string, object> context)
        {
            // The correlation scope surrounds the whole pipeline, so log entries from every step
            // of one request share the same scope.
            using (LoggingContext.CreateCorrelationScope())
            {
                await InvokeCore(next, context);
            }
        }

        private async Task InvokeCore(Func<IDictionary<string, object>, Task> next, IDictionary<string, object> context)
        {
            var owinContext = new OwinContext(context);
            try
            {
                // The default decision is only a placeholder; SetupResponseCaptureDecision
                // replaces it before any other step sees it.
                await _pipeline(owinContext, default(ResponseCaptureDecision), next);
            }
            catch (AttackBlockedException)
            {
            }
        }

        /// <summary>
        /// Sets the analysis decision that every inner step receives, and logs the start and the
        /// end of the request.
        /// </summary>
        private async Task SetupResponseCaptureDecision(NextAnalysisDelegate next, IOwinContext context, Func<IDictionary<string, object>, Task> app)
        {
            var request = context.Request;

            var responseCaptureDecision = _requestAnalysisDecider.Decide(request);

            // The lambda form defers building the message until debug logging actually needs it.
            Logger.Debug(() => $"{nameof(Invoke)}: Request Start - Url: {request.Method} {request.Path}. " +
                                         $"ShouldBeAnalyzed: {responseCaptureDecision.ShouldAnalyzeRequest}. " +
                                         $"ShouldCaptureResponse: {responseCaptureDecision.ShouldCaptureResponseBody}");

            try
            {
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                // The end log is in finally, so it is written even when an inner step throws, for
                // example with AttackBlockedException.
                var response = context.Response;

                Logger.Debug(() => $"{nameof(Invoke)}: " +
                                   $"Request End - Url: {request.Path}.  " +
                                   $"Response - ({response.StatusCode}).");
            }
        }

        /// <summary>
        /// Fills the thread data container only for analyzed requests, but always clears it and the
        /// propagator flags afterwards.
        /// </summary>
        private async Task SetupRequestContext(NextAnalysisDelegate next, 
            IOwinContext context,
            ResponseCaptureDecision responseCaptureDecision, 
            Func<IDictionary<string, object>, Task> app)
        {
            if (responseCaptureDecision.ShouldAnalyzeRequest)
            {
                // CreateRequestContext completes synchronously, so this await does not yield.
                var request = await CreateRequestContext(context.Request);
                IAssessContext assessContext = null;
                if (_assessEnabled)
                {
                    // HandleRequestStart is called immediately, so assess tracking begins before
                    // any inner step runs.
                    assessContext = new AssessContext(_traceMapFactory);
                    assessContext.HandleRequestStart();
                }

                IProtectContext protectContext = null;
                if (_protectEnabled)
                {
                    protectContext = SetProtectContext(context.Request);
                }
                // Replaces any thread data that was already present; ResponseState starts as null
                // for each new request.
                _threadDataContainer.ThreadData = new ThreadData
                {
                    Request = request,
                    RequestActivity = new RequestActivity(),
                    ResponseState = null,
                    AssessContext = assessContext,
                    ProtectContext = protectContext,
                };
            }

            try
            {
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                // Runs for requests that were not analyzed too, which makes this a cleanup of
                // whatever the container holds.
                _threadDataContainer.ClearThreadData();

                // Make sure we reset the AsyncLocal since not all runtimes automatically clean up this memory
                if (_propagatorScope.IsInsideAsyncLocalScope)
                {
                    _propagatorScope.IsInsideAsyncLocalScope = false;
                    Logger.Warn($"Request ended with AsyncLocal propagator scope in an invalid scoped state. Path: {context?.Request?.Path}");
                }
                // Make sure we reset the ThreadStatic since not all runtimes automatically clean up this memory
                if (_propagatorScope.IsInThreadStaticScope)
                {
                    _propagatorScope.IsInThreadStaticScope = false;
                    Logger.Warn($"Request ended with ThreadStatic propagator scope in an invalid scoped state. Path: {context?.Request?.Path}");
                }
            }
        }

        /// <summary>
        /// Wraps the rest of the chain in a profiler step named after the request and in the assess
        /// request scope; both are disposed once the inner task completes.
        /// </summary>
        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Scope is held for the lifetime of the request")]
        private async Task StartRequestAnalysisScope(NextAnalysisDelegate next, IOwinContext context,
            ResponseCaptureDecision responseCaptureDecision, Func<IDictionary<string, object>, Task> app)
        {
            using (_profilerStepFactory.CreateStep($"User Code {context.Request.Method} {context.Request.Path}"))
            using (_requestAnalysisScopeHelper.StartAssessRequestScope(responseCaptureDecision))
            {
                await next(context, responseCaptureDecision, app);
            }
        }

        private Task<RequestData> CreateRequestContext(IOwinRequest httpRequest)
        {
            var method = httpRequest.Method;
            // A missing local port is recorded as 0.
            var port = httpRequest.LocalPort ?? 0;
            var scheme = httpRequest.Scheme;
            var version = RequestDataExtensions.GetVersionFromServerProtocol(httpRequest.Protocol);

            // A missing query string becomes empty; a leading '?' is stripped, so "?a=1&b=2" is
            // stored as "a=1&b=2".
            var queryString = httpRequest.QueryString.HasValue ? httpRequest.QueryString.Value : "";
            if (queryString.StartsWith("?", StringComparison.Ordinal))
            {
                queryString = queryString.Remove(0, 1);
            }
            var path = httpRequest.Path.Value;

            // Both dictionaries ignore case in header names, matching HTTP header semantics.
            var originalHeaders = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var headers = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            if (null != httpRequest.Headers && httpRequest.Headers.Count > 0)
            {
                foreach (var key in httpRequest.Headers.Keys)
                {
                    // Comma-joined header values become separate entries, so a header "a, b"
                    // yields the list ["a", "b"].
                    var newHeaders = httpRequest.Headers.GetCommaSeparatedValues(key);
                    // A returned List<string> is stored as is; any other sequence is copied into a
                    // new list.
                    var newHeadersList = newHeaders as List<string>;
                    if (newHeadersList != null)
                    {
                        // GetOrAdd keeps the first list when two keys differ only in case, because
                        // the comparer treats them as one key.
                        headers.GetOrAdd(key, _ => newHeadersList);
                    }
                    else
                    {
                        headers.GetOrAdd(key, _ => new List<string>(newHeaders));
                    }
                }
            }

            var httpRequestData = new RequestData(
                method,
                port,
                scheme,
                version,
                path,
                queryString,
                originalHeaders,
                headers);

            // Wrapped in a completed Task only to satisfy the Task-returning signature.
            return Task.FromResult(httpRequestData);
        }

        private IProtectContext SetProtectContext(IOwinRequest httpRequest)
        {
            string remoteAddress = httpRequest.RemoteIpAddress ?? "127.0.0.2";
            if (remoteAddress == "::1") // IPv6 loopback formatted
            {
                remoteAddress = "127.0.0.1";
            }

            string[] xForwardedFor = null;

            if (httpRequest.Headers.ContainsKey("X-Forwarded-For"))
            {
                // The header is split on commas with empty entries dropped but whitespace kept, so
                // "a, b,,c" becomes ["a", " b", "c"].
                xForwardedFor = httpRequest.Headers["X-Forwarded-For"].Split(XForwardedHeaderSeparator, StringSplitOptions.RemoveEmptyEntries);
            }

            // xForwardedFor stays null when the header is absent.
            return _protectContextFactory.Create(remoteAddress, xForwardedFor);
        }

        /// <summary>
        /// Creates a new pipeline that includes the specified delegate and
        /// wraps profiling logic around it.
        /// </summary>
        private NextAnalysisDelegate AddParentPipelineStep(string stepName, NextAnalysisDelegate pipeline, Func<NextAnalysisDelegate, NextAnalysisDelegate> middleware)
        {
            // The middleware factory is called once here, at construction, and not per request.
            var next = middleware(pipeline);

            // The profiler step is disposed as soon as next returns its Task, so it covers only
            // the work done before the first asynchronous yield of the inner steps.
            return (context, decision, app) =>
            {
                using (_profilerStepFactory.CreateStep($"TelrarioOwinMiddleware_Pipeline_{stepName}"))
                {
                    return next(context, decision, app);
                }
            };
        }
    }
}
