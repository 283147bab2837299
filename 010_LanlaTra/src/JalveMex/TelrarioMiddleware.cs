using DalteNo.Configurations;
using DalteNo.Logs;
using JalveMex.Assess;
using JalveMex.Functions;
using JalveMex.Protect;
using JalveMex.RouteCoverage.Observers;
using LanlaTra;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Threading.Tasks;

namespace JalveMex
{
	/// Main logic of telrario asp.net core middleware.
	/// Creates the http request and request context, as well as setting up other subscribers,
	/// then initializes other middleware per request.
	public class TelrarioMiddleware : IDisposable
	{
		private readonly INetCoreRequestAnalysisDecider _requestAnalysisDecider;
		private readonly bool _defendEnabled;

		private readonly IRequestContext _requestContext;
		private readonly RequestAnalysisScopeHelper _requestAnalysisScopeHelper;
		private readonly IApplicationBuildContext _applicationBuildContext;
		private readonly IProfilerStepFactory _profilerStepFactory;
		private readonly IPropagatorScope _propagatorScope;
		private readonly NextAnalysisDelegate _pipeline;
		private readonly IConfiguration _config;
		/// <summary>
		/// Not readonly because OnConfigChanged can update it at runtime, unlike _defendEnabled,
		/// which is read once at construction.
		/// </summary>
		private bool _enableRequestBodyReading;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioMiddleware));

		public TelrarioMiddleware(
			IConfiguration config,
			IRequestContext requestContext,
			INetCoreRequestAnalysisDecider requestAnalysisDecider,
			RequestAnalysisScopeHelper requestAnalysisScopeHelper,
			IAssessAnalysisMiddleware assessAnalysisMiddleware,
			IProtectAnalysisMiddleware protectAnalysisMiddleware,
			IRouteCoverageObserverMiddleware routeCoverageObserverMiddleware,
			IApplicationBuildContext applicationBuildContext,
			IProfilerStepFactory profilerStepFactory,
			IPropagatorScope propagatorScope)
		{
			_requestAnalysisDecider = requestAnalysisDecider;
			_requestAnalysisScopeHelper = requestAnalysisScopeHelper;
			_applicationBuildContext = applicationBuildContext;
			_profilerStepFactory = profilerStepFactory;
			_requestContext = requestContext;
			_propagatorScope = propagatorScope;

			// Order of middlware exection occurs here.
			NextAnalysisDelegate pipeline = (context, decision, app) => app();
			pipeline = AddParentPipelineStep(nameof(StartRequestAnalysisScope), pipeline, next => (context, decision, app) => StartRequestAnalysisScope(next, context, decision, app));
			pipeline = AddParentPipelineStep("RouteCoverageMiddleware", pipeline, next => (context, decision, app) => routeCoverageObserverMiddleware.Process(next, context, decision, app));
			pipeline = AddParentPipelineStep("ProtectMiddleware", pipeline, next => (context, decision, app) => protectAnalysisMiddleware.Process(next, context, decision, app));
			pipeline = AddParentPipelineStep("AssessMiddleware", pipeline, next => (context, decision, app) => assessAnalysisMiddleware.Process(next, context, decision, app));
			pipeline = AddParentPipelineStep(nameof(SetupRequestContext), pipeline, next => (context, decision, app) => SetupRequestContext(next, context, decision, app));
			pipeline = AddParentPipelineStep(nameof(SetupResponseCaptureDecision), pipeline, next => (context, decision, app) => SetupResponseCaptureDecision(next, context, app));
			// The pipeline is built inside-out: each step wraps the one built before it, so the
			// step added last runs first. Requests flow InvokeFirstRequestSubscribers,
			// SetupResponseCaptureDecision, SetupRequestContext, Assess, Protect, RouteCoverage,
			// StartRequestAnalysisScope, then the app. Reordering these lines reorders execution.
			pipeline = AddParentPipelineStep(nameof(InvokeFirstRequestSubscribers), pipeline, next => (context, decision, app) => InvokeFirstRequestSubscribers(next, context, app));

			_pipeline = pipeline;

			_config = config;
			// Subscribed here and removed in Dispose, so a disposed middleware stops reacting to
			// config changes.
			_config.ConfigChanged += OnConfigChanged;
			_defendEnabled = _config.GetBoolValue("protect.enable");
			_enableRequestBodyReading = _config.GetBoolValue("agent.dotnet.enable_reading_request_body");
		}

		public async Task Invoke(HttpContext context, Func<Task> next)
		{
			using (LoggingContext.CreateCorrelationScope())
			{
				// The correlation scope covers every pipeline step and the app, so all logs from
				// one request share a correlation.
				await _pipeline.Invoke(context, default, next);
			}
		}

		// Invokes first request subscribers from the agent, then continues through the pipeline.
		private Task InvokeFirstRequestSubscribers(NextAnalysisDelegate next, HttpContext context, Func<Task> app)
		{
			// First run assessment for any applications code that has hooks.  This is a full run of all the sources
			//   at the moment of request, and then runs assessment on any policies found. We also expect
			//   any errors from this to be coming from the app itself, since we have wrapped a try/catch
			//   around nearly all our hook handlers.
			_applicationBuildContext.OnApplicationRequest();

			// For now just use a default capture decision.
			return next.Invoke(context, default, app);
		}

		// Sets the current request context here which will used throughout in methods called from Telrario middleware.
		// Handles the case of connection reset error when access http context body, and other error.
		private async Task SetupRequestContext(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
		{
			// When the request is not analyzed, no current request context is set, and the clear
			// in the finally block is skipped to match.
			if (responseCaptureDecision.ShouldAnalyzeRequest)
			{
				try
				{
					var httpRequest = context.Request;
					var request = await RequestContextHelpersNetCore.CreateFromHttpRequest(httpRequest, _defendEnabled, _enableRequestBodyReading);
					_requestContext.SetCurrent(request);
				}
				catch (Exception e)
				{
					// Request has been aborted.
					if (e.GetType().Name == "ConnectionResetException") { throw; }
					Logger.Warn(e, "An error occurred while processing the end of the request.");
				}
			}

			try
			{
				// The finally block runs even when a later step or the app throws, so the request
				// context never outlives the request.
				await next.Invoke(context, responseCaptureDecision, app);
			}
			finally
			{
				if(responseCaptureDecision.ShouldAnalyzeRequest)
				{
					try
					{
						_requestContext.SetCurrent(null);
					}
					catch (Exception e)
					{
						// Request has been aborted.
						if (e.GetType().Name == "ConnectionResetException") { throw; }
						Logger.Warn(e, "An error occurred while processing the end of the request.");
					}
				}

				// Both propagator flags are reset unconditionally at request end, so a scope left
				// open by this request cannot leak into the next request that reuses the flow or
				// thread.
				if (_propagatorScope.IsInsideAsyncLocalScope)
				{
					// In the event of a stray yield within one request we should reset here and log.
					_propagatorScope.IsInsideAsyncLocalScope = false;
					Logger.Warn("Request ended with AsyncLocal propagator scope in an invalid scoped state.");
				}
				if (_propagatorScope.IsInThreadStaticScope)
				{
					// In the event of a stray yield within one request we should reset here and log.
					_propagatorScope.IsInThreadStaticScope = false;
					Logger.Warn("Request ended with ThreadStatic propagator scope in an invalid scoped state.");
				}
			}
		}

		// Wrapper around all telrario code, so telrario always preserves the start/end of the context scope.
		private async Task StartRequestAnalysisScope(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
		{
			// The profiler step and the assess scope wrap only the app call, because this is the
			// innermost Telrario step. Disposal runs in reverse order, closing the assess scope
			// before the profiler step.
			using (_profilerStepFactory.CreateStep($"User Code {context.Request.Method} {context.Request.Path}"))
			using (_requestAnalysisScopeHelper.StartAssessRequestScope(responseCaptureDecision))
			{
				await next.Invoke(context, responseCaptureDecision, app);
			}
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// Only body reading is hot-reloaded; a change to protect.enable takes effect only on a
			// new middleware instance.
			if (e.ChangedContainsAny("agent.dotnet.enable_reading_request_body"))
				_enableRequestBodyReading = _config.GetBoolValue("agent.dotnet.enable_reading_request_body");
		}

		// Starts any profiling code
		private NextAnalysisDelegate AddParentPipelineStep(string stepName, NextAnalysisDelegate pipeline, Func<NextAnalysisDelegate, NextAnalysisDelegate> middleware)
		{
			// The middleware factory receives the pipeline built so far as its "next"; the
			// returned delegate adds a named profiler step around that layer.
			var next = middleware(pipeline);
			return (context, decision, app) =>
			{
				using (_profilerStepFactory.CreateStep($"{nameof(TelrarioMiddleware)}_Pipeline_{stepName}"))
				{
					return next(context, decision, app);
				}
			};
		}

		private Task SetupResponseCaptureDecision(NextAnalysisDelegate next, HttpContext context, Func<Task> app)
		{
			var httpRequest = context.Request;

			// now, we can make a request and response capture descision
			var responseCaptureDecision = new ResponseCaptureDecision
			{
				ShouldAnalyzeRequest = _requestAnalysisDecider.ShouldAnalyzeRequest(httpRequest),
				ShouldCaptureResponseBody = _requestAnalysisDecider.ShouldCaptureResponse(),
			};

			var response = context.Response;
			if (responseCaptureDecision.ShouldAnalyzeRequest)
			{
				Logger.Trace(() => $"{nameof(SetupResponseCaptureDecision)}: " +
										 $"Request Start - Url: {httpRequest.Method} {httpRequest.Path}. " +
										 $"ShouldBeAnalyzed: {responseCaptureDecision.ShouldAnalyzeRequest}. " +
										 $"ShouldCaptureResponse: {responseCaptureDecision.ShouldCaptureResponseBody}");
			}
			else if (httpRequest != null)
			{
				Logger.Trace(() => $"{nameof(SetupResponseCaptureDecision)}: " +
					$"Request Start - Url: {httpRequest.Method} {httpRequest.Path}. " +
					$"Not to be analyzed: {responseCaptureDecision.ShouldAnalyzeRequest}");
			}
			else
			{
				Logger.Debug(() => $"{nameof(SetupResponseCaptureDecision)}: Request Start - Request was null");
			}
			// Runs after the response is sent, so the end log can report the final status code.
			response.OnCompleted(() => 
					{
						Logger.Trace(()=> $"{nameof(SetupResponseCaptureDecision)}: " +
									       $"Request End - Url: {httpRequest.Path}.  " +
										   $"Response - ({response.StatusCode})."
						            );
						return Task.CompletedTask;
					});
			return next.Invoke(context, responseCaptureDecision, app);
		}

		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
