using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTraNetFramework.Abstractions;
using LanlaTra.Product.Assess;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.AspNet.Utilities;
using DalteNo.Utilities;
using IResponseContext = LanlaTra.AspNet.Model.Http.IResponseContext;

namespace LanlaTra.AspNet.Pipeline.ResponseCapture
{
	/// <summary>
	/// Manages request for response capturing related to the ASP.NET request pipeline, along with taking action on an ASP.NET request.
	/// </summary>
	public class ResponseCaptureManager : IResponseCaptureManager
	{
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ResponseCaptureManager));

		private const string ResponseStateNullReponseDefMessage = "Current ResponseState is null at request end within ResponseCaptureManager.CompleteResponse. Returning null ResponseDefinition.";
		private const string ResponseDefinitionNullReponseDefMessage = "Current ResponseState's ResponseDefinition is null at request end within ResponseCaptureManager.CompleteResponse. Returning null ResponseDefinition.";

		private readonly IAssessScopeHelper _assessScopeHelper;
		private readonly IResponseCaptureDecider _captureDecider;
		private readonly IHttpRuntime _httpRuntime;
		private readonly IResponseContext _responseContext;
		private readonly IResponseDefinitionFactory _responseFactory;
		private readonly IOwinSystemWebDetector _owinSystemWebDetector;

		/// <summary>
		/// Initializes a new instance of the <see cref="ResponseCaptureManager"/> class.
		/// </summary>
		public ResponseCaptureManager(IAssessScopeHelper assessScopeHelper,
			                            IResponseCaptureDecider captureDecider,
			                            IHttpRuntime httpRuntime,
			                            IResponseContext responseContext,
                                  IResponseDefinitionFactory responseFactory, 
                                  IOwinSystemWebDetector owinSystemWebDetector)
    {
      _assessScopeHelper = assessScopeHelper;
      _captureDecider = captureDecider;
      _owinSystemWebDetector = owinSystemWebDetector;
      _httpRuntime = httpRuntime;
			_responseContext = responseContext;
			_responseFactory = responseFactory;
		}

		/// <summary>
		/// Provides a chance to perform actions related to response capturing early in the request pipeline.
		/// </summary>
		/// <param name="shouldRequestBeAnalyzed">True if the full request pipeline should perform analysis on this request, otherwise false.</param>
		/// <param name="httpContext">Current httpContext for ASP.NET request lifecycle.</param>
		/// <param name="requestData">An instance of request data.</param>
		/// <param name="requestWrapper">Current wrapped instance of the http request.</param>
		public void BeginRequest(bool shouldRequestBeAnalyzed, HttpContextBase httpContext, RequestData requestData, RequestWrapper requestWrapper)
		{
			var captureDecision = _captureDecider.Decide(httpContext, shouldRequestBeAnalyzed);
			Logger.Trace(() => $"Will analyze: {captureDecision.ShouldAnalyzeRequest}, create responseDef: {captureDecision.ShouldCreateResponseDef}, capture response body: {captureDecision.ShouldCaptureResponseBody}.");
			Logger.Debug(() => $"Response Analysis decision: '{captureDecision}', url: '{requestWrapper.FullUrl}'.");

			// The state is reused when one already exists for this request, so a second
			// BeginRequest overwrites its decision, response and filter rather than starting
			// fresh.
			var state = GetResponseState();
			state.CaptureDecision = captureDecision;

			if (captureDecision.ShouldCreateResponseDef == false)
			{
				Logger.Trace(() => $"Agent will NOT collect response data for: '{httpContext.Request.Unvalidated.RawUrl}'.");
				// Clearing the response here keeps a definition left over from an earlier
				// BeginRequest from being completed for a request that opted out.
				state.Response = null;
				return;
			}

			state.Response = _responseFactory.Create(httpContext.Request, requestData, captureDecision.ShouldCaptureResponseBody, requestWrapper);
			var doesOwinSystemWebExist = _owinSystemWebDetector.IsOwinSystemWebLoaded(httpContext);

			// Body capture needs both the decision to allow it and the absence of the OWIN
			// System.Web host; either one alone skips installing the filter.
			var shouldCaptureResponseBodyAndNoOwin = captureDecision.ShouldCaptureResponseBody && doesOwinSystemWebExist == false;
			if (shouldCaptureResponseBodyAndNoOwin == false)
			{
				if (doesOwinSystemWebExist)
				{
					Logger.Debug(() => @"The Microsoft.Owin.Host.SystemWeb module was detected within the ASP.NET pipeline, response body capturing will be disabled for this request, to prevent response corruption.");
				}

				return;
			}

			// The callback reads the state again when it runs instead of capturing the local one,
			// so it does nothing once EndRequest has cleared the state.
			var filter = new ResponseCaptureFilter(bytes =>
			{
				var responseState = _responseContext.State;
				if (responseState == null)
				{
					return;
				}

				var response = _responseContext.State.Response;
				Logger.Trace(() => $"Captured {bytes.Length} bytes for url: '{response?.RequestUrl}'.");
				
				if (response == null)
				{
					return;
				}

				// Setting the flag marks the bytes as final, so CompleteResponse will not replace
				// them with the filter's buffered copy.
				response.ResponseBodyBytes = bytes;

				_responseContext.State.IsBodyCapturedFromFilter = true;
			}, httpContext.Response.Filter, _assessScopeHelper);

			httpContext.Response.Filter = filter;
			state.Filter = filter;
		}

		/// <summary>
		/// Gets the response state related to the current request lifecycle response, on request entry.
		/// </summary>
		/// <returns>Response state.</returns>
		private ResponseState GetResponseState()
		{
			if (_responseContext.State != null)
			{
				return _responseContext.State;
			}

			var responseState = new ResponseState();
			_responseContext.State = responseState;
			return responseState;
		}

		/// <summary>
		/// Provides a chance to complete a response before it is sent via various clean up and checks.
		/// </summary>
		/// <param name="httpContext">Current ASP.NET HttpContext for the request lifecycle.</param>
		/// <returns>A full response definition when response profiling is enabled for the request, otherwise null.</returns>
		public ResponseDefinition CompleteResponse(HttpContextBase httpContext)
		{
			// State is null when BeginRequest never ran for this request or EndRequest already
			// cleared it; callers then get null rather than an empty definition.
			var state = _responseContext.State;
			if (state == null)
			{
				Logger.Debug(() => ResponseStateNullReponseDefMessage);
				return null;
			}
			var captureDecision = state.CaptureDecision;

			// Both flags must hold for a definition to be returned, even when a response object
			// exists.
			if (captureDecision.ShouldAnalyzeRequest == false || captureDecision.ShouldCreateResponseDef == false)
			{
				return null;
			}

			var response = state.Response;
			if (response == null)
			{
				Logger.Debug(() => ResponseDefinitionNullReponseDefMessage);
				return null;
			}

			Logger.Trace(() => $"Current Response: {response.RequestUrl ?? "null"}. Request URL: {httpContext.Request.Unvalidated.RawUrl}. Captured '{response.ResponseBodyBytes?.Length}' bytes of response.");

			var httpResponse = httpContext.Response;
			// Content type is populated before the body is decoded, because decoding picks its
			// encoding from that content type.
			PopulateResponseDefinition(response, httpResponse);
			PopulateResponseBody(response, state);

			return response;
		}

		private void PopulateResponseDefinition(ResponseDefinition response, HttpResponseBase httpResponse)
		{
			response.ResponseContentType = httpResponse.ContentType;

			response.ResponseStatus = httpResponse.Status;

			response.StatusCode = httpResponse.StatusCode;

			// Headers are read only under the integrated pipeline; otherwise ResponseHeaders is
			// left as the factory created it.
			if (_httpRuntime.UsingIntegratedPipeline)
			{
				response.ResponseHeaders = CreateHeaders(httpResponse);
			}
		}

		private List<TelrarioHttpHeader> CreateHeaders(HttpResponseBase httpResponse)
		{
			var headers = new List<TelrarioHttpHeader>();
			for (var i = 0; i < httpResponse.Headers.Keys.Count; i++)
			{
				// A failure reading one header skips only that header, so the rest are still
				// collected.
				try
				{
					var headerKeyName = httpResponse.Headers.GetKey(i);
					if (string.IsNullOrEmpty(headerKeyName))
					{
						continue;
					}

					var values = httpResponse.Headers.GetValues(i);
					var stringValue = string.Empty;
					if (values != null && values.Length > 0)
					{
						if (values.Length == 1)
						{
							stringValue = values[0];
						}
						else
						{
							// Repeated values are collapsed before joining, so ["a","a","b"]
							// becomes "a,b".
							stringValue = string.Join(",", values.Distinct().ToArray());
						}
					}

					headers.Add(new TelrarioHttpHeader(headerKeyName, stringValue));
				}
				catch { }
			}

			return headers;
		}

		private void PopulateResponseBody(ResponseDefinition response, ResponseState state)
		{
			var captureDecision = state.CaptureDecision;
			// When body capture is off the body is always an empty string, never null.
			if (captureDecision.ShouldCaptureResponseBody == false)
			{
				response.ResponseBody = string.Empty;
				return;
			}

			var isBodyCapturedFromFilter = state.IsBodyCapturedFromFilter;
			// If the filter callback never fired, whatever the filter has buffered so far is used
			// instead, and a missing filter yields no bytes.
			if (isBodyCapturedFromFilter == false)
			{
				var filter = state.Filter;

				var bytes = filter?.GetCapturedBody();

				response.ResponseBodyBytes = bytes;
			}

			// No bytes produce an empty string, so ResponseBody is never null once
			// CompleteResponse returns a definition.
			response.ResponseBody = response.ResponseBodyBytes == null ? string.Empty : EncodingUtil.GetStringFromDataUsingEncoderForContentType(response.ResponseBodyBytes, response.ResponseContentType);
		}

		/// <summary>
		/// Provides a chance to perform actions related to response capturing at the end of the ASP.NET request lifecycle.
		/// </summary>
		public void EndRequest()
		{
			// Clearing the state ends the request's capture; a filter callback firing after this
			// finds no state and returns.
			_responseContext.State = null;
		}
	}
}
