/*
 * Runs the per-request steps of an ASP.NET request. BeginRequest gets or creates the request data
 * for a key, starts response capture and notifies listeners only when the request is to be
 * analyzed. RequestMapped passes the mapped handler's type name to a platform resolver, which sets
 * the platform on the current request's activity. EndRequest reads its state from the request
 * context rather than from the key. It does nothing unless that context says the request is
 * analyzed and holds a current RequestData. Otherwise it completes the captured response, gives it
 * to the listeners, ends capture and releases the request data for the key.
 */
using System.Web;
using DalteNo.Logs;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.AspNet.Pipeline.ResponseCapture;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using NLog;

namespace LanlaTra.AspNet.Pipeline
{
	public class PipelineHttpModule : IPipelineHttpModule
	{
		public PipelineHttpModule(IPipelineListenerCollection listeners, IAspNetPlatformResolver platformResolver, IResponseCaptureManager responseCaptureManager, IRequestContext requestContext, IRequestDataManager requestDataManager)
		{
			_listeners = listeners;
			_platformResolver = platformResolver;
			_responseCaptureManager = responseCaptureManager;
			_requestContext = requestContext;
			_requestDataManager = requestDataManager;
		}

		public void BeginRequest(object key, HttpContextBase httpContext)
		{
			var requestWrapper = new RequestWrapper(key, httpContext.Request);
			RequestData requestData;
			var httpRequest = httpContext.Request;
			bool shouldBeAnalyzed;
			// A false result marks the request as not analyzed. Capture is still begun, with
			// false, so the capture manager sees every request, and requestData from the out
			// parameter is passed along either way.
			if (!_requestDataManager.GetOrCreateRequestDataForThread(key, requestWrapper, out requestData))
			{
				_responseCaptureManager.BeginRequest(false, httpContext, requestData, requestWrapper);
				Logger.Debug(() => $"ASP.NET BeginRequest for: {httpRequest.HttpMethod} {httpRequest.Unvalidated.RawUrl}. ShouldBeAnalyzed:{false}");
				shouldBeAnalyzed = false;
			}
			else
			{
				shouldBeAnalyzed = true;
				_responseCaptureManager.BeginRequest(shouldBeAnalyzed, httpContext, requestData, requestWrapper);
				Logger.Debug(() => $"ASP.NET BeginRequest for: {httpRequest.HttpMethod} {httpRequest.Unvalidated.RawUrl}. ShouldBeAnalyzed:{shouldBeAnalyzed}");
			}
			// Only analyzed requests reach the listeners, which matches EndRequest, where only
			// analyzed requests reach listener EndRequest.
			if (shouldBeAnalyzed)
			{
				_listeners.BeginRequest(httpContext, requestData);
			}
		}

		/// <summary>
		/// Called when .NET performs the handler mapping for this request.
		/// </summary>
		/// <param name="handler">The handler instance that was mapped.</param>
		public void RequestMapped(object handler)
		{
			// Log
			var handlerTypeName = handler.GetType().ToString();
			Logger.Debug(() => "ASP.NET Handler mapped to type: " + handlerTypeName + ", " + handler.GetType().FullName);

			// Get the current request data object
			var requestData = _requestContext.Current;
			// Current can be null when no request data is active, and in that case no platform is
			// determined for this handler.
			if (requestData != null)
			{
				var activity = requestData.Activity;
				_platformResolver.DetermineAndSetPlatform(handlerTypeName, handler, activity);
			}
		}

		/// <summary>
		/// Called at the end of each request.
		/// </summary>
		public void EndRequest(object key, HttpContextBase httpContext)
		{
			var httpRequest = httpContext.Request;
			Logger.Debug(() => $"ASP.NET Request End.  Request: {httpRequest.HttpMethod} {httpRequest.Unvalidated.RawUrl}. Response - ({httpContext.Response.StatusCode}).");
			// The early returns skip every capture, listener and request-data call for requests
			// that are not analyzed or that lack a current RequestData.
			if (!(_requestContext.ShouldRequestBeAnalyzed))
			{
				return;
			}

			// Get the request data object for this request
			if (!(_requestContext.Current is RequestData requestData))
			{
				return;
			}
			// CompleteResponse must come first so that listeners receive the finished response
			// definition. Capture is ended and the key's request data released only after the
			// listeners have run.
			ResponseDefinition responseDef = _responseCaptureManager.CompleteResponse(httpContext);
			_listeners.EndRequest(httpContext, requestData, responseDef);
			_responseCaptureManager.EndRequest();
			_requestDataManager.HandleRequestEnd(key);
		}

		private readonly IPipelineListenerCollection _listeners;

		private readonly IAspNetPlatformResolver _platformResolver;

		private readonly IResponseCaptureManager _responseCaptureManager;

		private readonly IRequestDataManager _requestDataManager;

		private readonly IRequestContext _requestContext;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PipelineHttpModule));
	}
}
