/*
 * Decides for each request whether to build a response definition and capture its body, then
 * assembles that definition when the request ends. BeginRequest stores the decision and a new
 * definition in a per-request ResponseState. When body capture is wanted and the OWIN System.Web
 * host is not loaded, it wraps the response output filter so that written bytes reach
 * BodyCapturedComplete, which finds the state again through the thread data container.
 * CompleteResponse, called later with the same state, fills in the status, content type, headers
 * (classic pipeline only) and body text. It takes the bytes from the filter callback or asks the
 * filter directly.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.AspNet.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTraNetFramework.Framework;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
	public class ResponseCaptureManager : IResponseCaptureManager
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ResponseCaptureManager");

		private readonly IAssessScopeHelper _assessScopeHelper;
		private readonly IResponseCaptureDecider _captureDecider;
		private readonly IHttpRuntime _httpRuntime;
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IResponseDefinitionFactory _responseFactory;
		private readonly IOwinSystemWebDetector _owinSystemWebDetector;

		public ResponseCaptureManager(
			IAssessScopeHelper assessScopeHelper,
			IResponseCaptureDecider captureDecider,
			IHttpRuntime httpRuntime,
			IThreadDataContainer threadDataContainer,
			IResponseDefinitionFactory responseFactory,
			IOwinSystemWebDetector owinSystemWebDetector)
		{
			_assessScopeHelper = assessScopeHelper;
			_captureDecider = captureDecider;
			_httpRuntime = httpRuntime;
			_threadDataContainer = threadDataContainer;
			_responseFactory = responseFactory;
			_owinSystemWebDetector = owinSystemWebDetector;
		}
		public void BeginRequest(
			bool shouldRequestBeAnalyzed,
			HttpContextBase httpContext,
			RequestData requestData,
			RequestWrapper requestWrapper,
			ResponseState responseState)
		{
			var responseCaptureDecision = _captureDecider.Decide(httpContext, shouldRequestBeAnalyzed);
			Logger.Trace(() =>
				$"Will analyze: {responseCaptureDecision.ShouldAnalyzeRequest}, create responseDef: {responseCaptureDecision.ShouldCreateResponseDef}, capture response body: {responseCaptureDecision.ShouldCaptureResponseBody}.");
			// The decision is kept on the state because CompleteResponse and PopulateResponseBody
			// read it again at request end instead of deciding a second time.
			responseState.CaptureDecision = responseCaptureDecision;
			Logger.Debug(() =>
				 $"Response Analysis decision: '{responseCaptureDecision}', url: '{requestWrapper.FullUrl}'.");

			if (!responseState.CaptureDecision.ShouldCreateResponseDef)
			{
				Logger.Trace(() =>
					$"Agent will NOT collect response data for: '{httpContext.Request.Unvalidated.RawUrl}'.");
				// Clearing Response makes CompleteResponse return null for this request.
				responseState.Response = null;
				return;
			}

			responseState.Response = _responseFactory.Create(requestData, responseCaptureDecision.ShouldCaptureResponseBody);

			var isOwinSystemWebLoaded = _owinSystemWebDetector.IsOwinSystemWebLoaded(httpContext);

			// With OWIN System.Web loaded, no filter is installed even when capture was decided;
			// PopulateResponseBody then finds no captured bytes unless the state already holds a
			// filter, and the body text ends up empty.
			if (responseCaptureDecision.ShouldCaptureResponseBody && !isOwinSystemWebLoaded)
			{
				// The new filter wraps the current response filter and gets BodyCapturedComplete
				// as the callback that hands over the captured bytes.
				var filter = new ResponseCaptureFilter(BodyCapturedComplete, httpContext.Response.Filter, _assessScopeHelper);

				// save a reference so we can get the captured bytes later
				responseState.Filter = filter;

				// add the filter to the http response
				httpContext.Response.Filter = filter;
			}
			else if (isOwinSystemWebLoaded)
			{
				Logger.Debug(()=> "The Microsoft.Owin.Host.SystemWeb module was detected within the ASP.NET pipeline, response body capturing will be disabled for this request, to prevent response corruption.");
			}
		}
		/// <summary>
		/// Runs as the filter's completion callback, so it cannot take the state as an argument and
		/// reads the current thread's ResponseState instead. It does nothing if the state or its
		/// definition is missing. Setting IsBodyCapturedFromFilter tells PopulateResponseBody not
		/// to pull the bytes from the filter again.
		/// </summary>
		private void BodyCapturedComplete(byte[] bytes)
		{
			var responseState = _threadDataContainer.ThreadData.ResponseState;
			if (responseState == null) return;

			var response = responseState.Response;

			// A logged length of -1 marks a null byte array.
			Logger.Trace(()=>$"Captured {bytes?.Length ?? -1} bytes for url: '{response?.RequestUrl}'.");

			if (response == null) return;

			response.ResponseBodyBytes = bytes;
			responseState.IsBodyCapturedFromFilter = true;
		}
		/// <summary>
		/// Returns null when there is no state, when the decision says not to analyze or not to
		/// create a definition, or when no definition was made. Otherwise it fills the stored
		/// definition in place and returns that same object.
		/// </summary>
		public ResponseDefinition CompleteResponse(HttpContextBase httpContext, ResponseState state)
		{
			if (state == null)
			{
				Logger.Debug(()=> "ResponseState is null at request end within ResponseCaptureManager.CompleteResponse. Returning null ResponseDefinition.");
				return null;
			}

			var responseCaptureDecision = state.CaptureDecision;
			if (!responseCaptureDecision.ShouldAnalyzeRequest || !responseCaptureDecision.ShouldCreateResponseDef)
				return null;

			var response = state.Response;
			if (response == null)
			{
				Logger.Debug(()=> "ResponseState's ResponseDefinition is null at request end within ResponseCaptureManager.CompleteResponse. Returning null ResponseDefinition.");
				return null;
			}

			Logger.Trace(() => $"Response: {response.RequestUrl ?? "null"}. Request URL: {httpContext.Request.Unvalidated.RawUrl}. Captured '{response.ResponseBodyBytes?.Length}' bytes of response.");

			var httpResponse = httpContext.Response;
			PopulateResponseDefinition(response, httpResponse);
			PopulateResponseBody(response, state);
			return response;
		}
		private void PopulateResponseDefinition(ResponseDefinition response, HttpResponseBase httpResponse)
		{
			response.ResponseContentType = httpResponse.ContentType;
			response.ResponseStatus = httpResponse.Status;
			response.StatusCode = httpResponse.StatusCode;

			// agent running in integrated mode already has these values.
			if (_httpRuntime.UsingIntegratedPipeline)
				return;

			response.ResponseHeaders = CreateHeaders(httpResponse);
		}
		/// <summary>
		/// Copies the response headers by index. A null or empty key is skipped, no values give an
		/// empty string, and several values are de-duplicated and joined with commas, so values a,
		/// b, a become "a,b". An exception on one header drops only that header.
		/// </summary>
		private List<TelrarioHttpHeader> CreateHeaders(HttpResponseBase httpResponse)
		{
			var headers = new List<TelrarioHttpHeader>();
			for (var i = 0; i < httpResponse.Headers.Keys.Count; i++)
			{
				// this is done to protect against The collection has been modified exception
				try
				{
					var key = httpResponse.Headers.GetKey(i);
					if (string.IsNullOrEmpty(key))
						continue;

					var valuesArray = httpResponse.Headers.GetValues(i);

					string value;
					if (valuesArray == null || valuesArray.Length == 0)
						value = string.Empty;
					else if (valuesArray.Length == 1)
						value = valuesArray[0];
					else
						value = string.Join(",", valuesArray.Distinct().ToArray());

					headers.Add(new TelrarioHttpHeader(key, value));

				}
				catch
				{
					// ignore
				}
			}
			return headers;
		}
		/// <summary>
		/// When body capture was not decided, the body text is always empty, whatever bytes the
		/// definition holds.
		/// </summary>
		private void PopulateResponseBody(ResponseDefinition response, ResponseState state)
		{
			var responseCaptureDecision = state.CaptureDecision;
			if (!responseCaptureDecision.ShouldCaptureResponseBody)
			{
				response.ResponseBody = string.Empty;
				return;
			}

			var isBodyCapturedFromFilter = state.IsBodyCapturedFromFilter;
			
			// The body could be also be captured from a call to httpContext.Response.BinaryWrite(byte[])
			if (!isBodyCapturedFromFilter)
			{
				var filter = state.Filter;
				byte[] capturedBody;
				if (filter == null)
				{
					capturedBody = null;
				}
				else
				{
					capturedBody = filter.GetCapturedBody();
				}
				// Overwrites any bytes already on the definition, so with no filter
				// ResponseBodyBytes becomes null and the body text below is empty.
				response.ResponseBodyBytes = capturedBody;
			}

			// if captured, stringify
			response.ResponseBody = response.ResponseBodyBytes == null
				? string.Empty
				: EncodingUtil.GetStringFromDataUsingEncoderForContentType(
					response.ResponseBodyBytes,
					response.ResponseContentType);
		}
	}
}
