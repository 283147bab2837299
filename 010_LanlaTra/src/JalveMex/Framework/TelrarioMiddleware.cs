/*
 * Wraps each ASP.NET Core request in a chain of analysis steps that runs before the application's
 * own next delegate. The constructor builds the chain from the inside out, so each step added
 * wraps everything added before it. The run order is therefore: response capture decision, request
 * context setup, Assess, Protect, route coverage, analysis scope, and finally the app. The
 * decision computed by the first step is passed as a parameter to every later step.
 * SetupRequestContext stores per-request ThreadData in the shared container and clears it when the
 * rest of the chain finishes. A config-change subscription keeps the body-reading flag current
 * until Dispose removes it.
 */
using System;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect.Rules;
using JalveMex.Product.Assess;
using JalveMex.Product.Assess.RouteCoverage.Observers;
using JalveMex.Product.Protect;
using Microsoft.AspNetCore.Http;
using NLog;

namespace JalveMex.Framework
{
    /// <summary>
    /// Construct once and call Invoke per request, because the pipeline delegate is built once in
    /// the constructor and reused for every request.
    /// </summary>
    public class TelrarioMiddleware : IDisposable
    {
        private readonly INetCoreRequestAnalysisDecider _requestAnalysisDecider;
        /// <summary>
        /// These two flags are read only in the constructor, so later config changes do not switch
        /// Assess or Protect context creation on or off.
        /// </summary>
        private readonly bool _protectEnabled;
        private readonly bool _assessEnabled;
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelrarioMiddleware");
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly RequestAnalysisScopeHelper _requestAnalysisScopeHelper;
        private readonly LanlaTra.Instrumentation.DiagnosticTimings.IProfilerStepFactory _profilerStepFactory;
        private readonly IPropagatorScope _propagatorScope;
        private readonly RequestContextHelpersNetCore _requestContextHelpersNetCore;
        private readonly ITraceMapFactory _traceMapFactory;
        /// <summary>
        /// The outermost delegate of the chain, which is SetupResponseCaptureDecision wrapped in
        /// its profiler step.
        /// </summary>
        private readonly NextAnalysisDelegate _pipeline;
        private readonly IConfiguration _config;
        /// <summary>
        /// This field is not readonly because OnConfigChanged can overwrite it while requests are
        /// in flight.
        /// </summary>
        private bool _enableRequestBodyReading;

        public TelrarioMiddleware(
            IConfiguration config,
            IThreadDataContainer threadDataContainer, 
            INetCoreRequestAnalysisDecider requestAnalysisDecider,
            RequestAnalysisScopeHelper requestAnalysisScopeHelper,
            IAssessAnalysisMiddleware assessAnalysisMiddleware,
            IProtectAnalysisMiddleware protectAnalysisMiddleware,
            IRouteCoverageObserverMiddleware routeCoverageObserverMiddleware,
            LanlaTra.Instrumentation.DiagnosticTimings.IProfilerStepFactory profilerStepFactory,
            IPropagatorScope propagatorScope,
            RequestContextHelpersNetCore requestContextHelpersNetCore,
            ITraceMapFactory traceMapFactory
            )
        {
            _requestAnalysisDecider = requestAnalysisDecider;
            _threadDataContainer = threadDataContainer;
            _config = config;
            _traceMapFactory = traceMapFactory;
            _profilerStepFactory = profilerStepFactory;
            _requestContextHelpersNetCore = requestContextHelpersNetCore;
            _propagatorScope = propagatorScope;
            _requestAnalysisScopeHelper = requestAnalysisScopeHelper;

            // Setup the analysis middleware pipeline.
            NextAnalysisDelegate pipeline = (context, decision, app) => app();

            // Starts the request analysis scope
            pipeline = AddParentPipelineStep(
                nameof(StartRequestAnalysisScope), pipeline,
                next => (context, decision, app) => StartRequestAnalysisScope(next, context, decision, app));

            // Add product middleware
            pipeline = AddParentPipelineStep(
                "RouteCoverageMiddleware", pipeline,
                next => (context, decision, app) => routeCoverageObserverMiddleware.Process(next, context, decision, app));

            // Because each call wraps the previous pipeline, Protect runs after Assess and before
            // route coverage.
            pipeline = AddParentPipelineStep(
                "ProtectMiddleware", pipeline,
                next => (context, decision, app) => protectAnalysisMiddleware.Process(next, context, decision, app));

            // This is added after Protect, so it runs before Protect when a request arrives.
            pipeline = AddParentPipelineStep(
                "AssessMiddleware", pipeline,
                next => (context, decision, app) => assessAnalysisMiddleware.Process(next, context, decision, app));

            // Setup the request context
            pipeline = AddParentPipelineStep(
                nameof(SetupRequestContext), pipeline,
                next => (context, decision, app) => SetupRequestContext(next, context, decision, app));

            // Setup the response capture dynamic decision
            pipeline = AddParentPipelineStep(
                nameof(SetupResponseCaptureDecision), pipeline,
                next => (context, a, app) => SetupResponseCaptureDecision(next, context, app));

            // This is the ultimate starting pipeline step
            _pipeline = pipeline;

            // The handler stays attached until Dispose detaches it.
            _config.ConfigChanged += OnConfigChanged;
            _protectEnabled = _config.GetBoolValue("protect.enable");
            _assessEnabled = _config.GetBoolValue("assess.enable");
            _enableRequestBodyReading = _config.GetBoolValue("agent.dotnet.enable_reading_request_body");
        }

        /// <summary>
        /// The whole pipeline runs inside one logging correlation scope, so every log line from the
        /// steps and the app for this request shares it.
        /// </summary>
        public async Task Invoke(HttpContext context, Func<Task> next)
        {
            using (LoggingContext.CreateCorrelationScope())
            {
                // default is passed as the decision because the outermost step ignores the
                // incoming value and computes its own.
                await _pipeline(context, default, next);
            }
        }

        private async Task SetupResponseCaptureDecision(NextAnalysisDelegate next, HttpContext context, Func<Task> app)
        {
            var httpRequest = context.Request;
            // The decision is computed once here and then threaded unchanged through all inner
            // steps.
            LanlaTra.Model.ResponseCaptureDecision responseCaptureDecision = _requestAnalysisDecider.Decide(httpRequest);
            Logger.Debug(() => $"{nameof(SetupResponseCaptureDecision)}: Request Start - Url: {httpRequest.Method} {httpRequest.Path}. " +
                $"ShouldBeAnalyzed: {responseCaptureDecision.ShouldAnalyzeRequest}. " +
                $"ShouldCaptureResponse: {responseCaptureDecision.ShouldCaptureResponseBody}"
            );
            // Note: We use a try / finally block to log the end of the request
            // in case of unhandled exceptions
            try
            {
                // Any exception from inner steps or the app propagates, but the finally block
                // below still logs the end.
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                // The status code is read when the chain unwinds, so it shows whatever the
                // response held at that point, even after an exception.
                Logger.Debug(() => $"{nameof(SetupResponseCaptureDecision)}: Request End - Url: {httpRequest.Path}.  " +
                    $"Response - ({context.Response.StatusCode}).");
            }
        }

        private async Task SetupRequestContext(NextAnalysisDelegate next, HttpContext context, LanlaTra.Model.ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            try
            {
                // When the request is not analyzed, no ThreadData is created, and the finally
                // block below also skips clearing it.
                if (responseCaptureDecision.ShouldAnalyzeRequest)
                {
                    // Whether the request body is read depends on the current value of the flag,
                    // which may have changed since construction.
                    var request = await _requestContextHelpersNetCore.CreateFromHttpRequest(context.Request, _enableRequestBodyReading);

                    IAssessContext assessContext = null;
                    if (_assessEnabled)
                    {
                        // With Assess disabled, AssessContext stays null in ThreadData, and
                        // likewise ProtectContext when Protect is disabled.
                        assessContext = new AssessContext(_traceMapFactory);
                        assessContext.HandleRequestStart();
                    }

                    IProtectContext protectContext = null;
                    if (_protectEnabled)
                    {
                        protectContext = _requestContextHelpersNetCore.SetProtectContext(context.Request);
                    }

                    // ThreadData is set only after both contexts are built, so an exception above
                    // leaves the container unset for this request.
                    _threadDataContainer.ThreadData = new ThreadData
                    {
                        Request = request,
                        RequestActivity = new RequestActivity(),
                        ResponseState = null,
                        AssessContext = assessContext,
                        ProtectContext = protectContext
                    };
                }
            }
            catch (Exception e)
            {
                // Connection resets are matched by type name and rethrown to abort the request.
                // Any other setup error is only logged, and the request still proceeds to next.
                if (e.GetType().Name == "ConnectionResetException")
                {
                    throw;
                }

                Logger.Warn(e, "An error occurred while processing the start of the request.");
            }

            try
            {
                // Inner steps read the ThreadData stored above from the container.
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                // Clearing is attempted for every analyzed request, even if setup failed before
                // ThreadData was assigned.
                if (responseCaptureDecision.ShouldAnalyzeRequest)
                {
                    try
                    {
                        _threadDataContainer.ClearThreadData();
                    }
                    catch (Exception e)
                    {
                        if (e.GetType().Name == "ConnectionResetException")
                        {
                            throw;
                        }

                        Logger.Warn(e, "An error occurred while processing the end of the request.");
                    }
                }
                // Propagator scope flags left set by the request are reset here, so they do not
                // carry over, and each reset is logged as a warning.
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

        private async Task StartRequestAnalysisScope(NextAnalysisDelegate next, HttpContext context, LanlaTra.Model.ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            // This profiler step spans the rest of the chain, including the application's own
            // code.
            using (_profilerStepFactory.CreateStep($"User Code {context.Request.Method} {context.Request.Path}"))
            // Wraps the request analysis context work in the IRequestAnalysisScopeHelper
            // body scope to bootstrap the responseCaptureDecision for using during message recording.
            using (_requestAnalysisScopeHelper.StartAssessRequestScope(responseCaptureDecision))
            {
                await next(context, responseCaptureDecision, app);
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only a change to this key matters here, and other changed keys are ignored.
            if (e.ChangedContainsAny(new[] { "agent.dotnet.enable_reading_request_body" }))
            {
                _enableRequestBodyReading = _config.GetBoolValue("agent.dotnet.enable_reading_request_body");
            }
        }

        private NextAnalysisDelegate AddParentPipelineStep(string stepName, NextAnalysisDelegate pipeline, Func<NextAnalysisDelegate, NextAnalysisDelegate> middleware)
        {
            // The step's factory is applied once at build time, which captures the inner pipeline
            // as its next delegate.
            NextAnalysisDelegate next = middleware(pipeline);
            return (context, decision, app) =>
            {
                // The using block ends when next returns its Task, not when that Task completes,
                // because the Task is returned without being awaited.
                using (_profilerStepFactory.CreateStep("TelrarioMiddleware_Pipeline_" + stepName))
                {
                    // Call the target pipeline step.
                    return next(context, decision, app);
                }
            };
        }

        public void Dispose()
        {
            // Detaching the handler stops config changes from reaching this instance after
            // disposal.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
