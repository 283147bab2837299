/*
 * Wraps the downstream analysis delegate for each HTTP request with start and end work for assess
 * analysis. When the capture decision asks for analysis and the "assess.enable" setting is on, it
 * records the request start, registers the request's sources and, if body capture is requested,
 * swaps the response body for a buffering stream. That stream's completion callback stores the
 * captured bytes in HttpContext.Items, where AnalyzeResponse later reads them. After the delegate
 * finishes, whether or not it throws, the end handling analyzes the response, adds request-end
 * metadata, records activity, tracks event counts and signals request end to the assess context,
 * logging rather than rethrowing any failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Startup.Platform;
using LanlaTra.Telemetry.Assess;
using JalveMex.Assess.Wrappers;
using Microsoft.AspNetCore.Http;
using NLog;

namespace JalveMex.Assess
{
	public class AssessAnalysisMiddleware : IAssessAnalysisMiddleware
	{
	    private readonly ISourceProcessor _sourceProcessor;
	    private readonly IRequestContext _requestContext;
	    private readonly IAssessNetCoreResponseDefinitionFactory _responseDefinitionFactory;
	    private readonly ITestUtilityVulnerabilityHelper _vulnerabilityHeaderHelper;
	    private readonly ISensorsEnvironment _sensorsEnvironment;
	    private readonly IVulnerabilityReporter _vulnerabilityReporter;
	    private readonly IApplicationActivityTracker _activityTracker;
	    private readonly IAssessContext _assessContext;
	    private readonly IAssessScopeHelper _assessScopeHelper;
	    /// <summary>
	    /// Read once in the constructor, so a later change to the setting does not affect an
	    /// existing instance.
	    /// </summary>
	    private readonly bool _assessEnabled;
	    private readonly IResponseAnalyzer _responseAnalyzer;
	    private readonly IEventLimitTracker _eventLimitTracker;
	    private static readonly ILogger Logger = NLogManager.CreateLogger("AssessAnalysisMiddleware");

	    public AssessAnalysisMiddleware(IConfiguration config, IAssessContext assessContext, IAssessScopeHelper assessScopeHelper, ISourceProcessor sourceProcessor, IRequestContext requestContext, IAssessNetCoreResponseDefinitionFactory responseDefinitionFactory,
			ITestUtilityVulnerabilityHelper vulnerabilityHeaderHelper, ISensorsEnvironment sensorsEnvironment, IVulnerabilityReporter vulnerabilityReporter, IApplicationActivityTracker activityTracker, IResponseAnalyzer responseAnalyzer, IEventLimitTracker eventLimitTracker)
		{
		    _sourceProcessor = sourceProcessor;
		    _requestContext = requestContext;
            _responseDefinitionFactory = responseDefinitionFactory;
			_vulnerabilityHeaderHelper = vulnerabilityHeaderHelper;
			_sensorsEnvironment = sensorsEnvironment;
			_vulnerabilityReporter = vulnerabilityReporter;
			_activityTracker = activityTracker;
			_assessContext = assessContext;
			_assessScopeHelper = assessScopeHelper;
			_assessEnabled = config.GetBoolValue("assess.enable");
			_responseAnalyzer = responseAnalyzer;
		    _eventLimitTracker = eventLimitTracker;
		}

	    public async Task Process(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
	    {
            HttpRequest httpRequest = context.Request;
	        HttpResponse httpResponse = context.Response;

	        ResponseBufferStream bufferStream = null;

            // The same two conditions gate the end handling, so HandleRequestStart and
            // HandleRequestEnd on the assess context are called in pairs; bufferStream stays null
            // unless the analyze flag, the setting and the capture flag are all true.
            if (responseCaptureDecision.ShouldAnalyzeRequest && _assessEnabled)
            {
                _activityTracker.RecordRequestStart();
                _assessContext.HandleRequestStart();
                _sourceProcessor.AddSources(context.Request);

                if (responseCaptureDecision.ShouldCaptureResponseBody)
                {
                    // The original response body is handed to the buffer stream as its inner
                    // stream, and the callback ties the captured data to this request's
                    // HttpContext.
                    bufferStream = new ResponseBufferStream((data) => BodyCaptureComplete(context, data), _assessScopeHelper,
                        context.Response.Body);

                    httpResponse.Body = bufferStream;
                }
            }

	        try
		    {
				// The finally block makes the end handling run even when the pipeline throws; the
				// exception still propagates once HandleRequestEnd returns.
				await next(context, responseCaptureDecision, app);
		    }
		    finally
		    {
		        HandleRequestEnd(context, httpRequest, httpResponse, responseCaptureDecision, bufferStream);
		    }
		}

	    private void HandleRequestEnd(HttpContext context, HttpRequest httpRequest, HttpResponse httpResponse, ResponseCaptureDecision responseCaptureDecision, ResponseBufferStream bufferStream)
	    {
	        // Every exception from the end handling is logged here and swallowed, so a failure in
	        // analysis or reporting does not replace the request's own outcome.
	        try
	        {
	            if (responseCaptureDecision.ShouldAnalyzeRequest && _assessEnabled)
	            {
	                var requestData = _requestContext.Current;
	                // Without current request data, response analysis and activity recording are
	                // skipped, but event tracking and HandleRequestEnd below still run.
	                if (requestData != null)
	                {
	                    if (responseCaptureDecision.ShouldCaptureResponseBody)
	                    {
	                        AnalyzeResponse(context, httpRequest, httpResponse, bufferStream, requestData);
	                    }
#pragma warning disable 618
	                    _vulnerabilityHeaderHelper.AddRequestEndDataToMetadata(requestData.Activity, new NetCoreResponseWrapper(httpResponse));
	                    // 404 responses still get the request-end metadata above but are left out
	                    // of activity recording.
	                    if (context.Response.StatusCode != 404)
	                    {
	                        var userAgent = requestData.GetHeaderValue("User-Agent");
	                        var sources = EventSourceConverter.Convert(_assessContext.InputSources);
	                        _activityTracker.RecordRequestEnd(requestData.Activity, userAgent, _sensorsEnvironment.AppInfo.EndorsedSessionId, sources);
	                    }
#pragma warning restore 618
	                }

	                // The counts are read from the assess context before HandleRequestEnd is
	                // called on that same context.
	                _eventLimitTracker.Track(_assessContext.GetSourceEventCount(), _assessContext.PropagationEventCount);
	                _assessContext.HandleRequestEnd();
                }
	        }
		    catch (Exception e)
		    {
		        Logger.Error(e, "Failed to process request end");
		    }
	    }

		/// <summary>
		/// The bytes arrive through the buffer stream's completion callback and are stored under
		/// the same Items key that AnalyzeResponse reads.
		/// </summary>
		private void BodyCaptureComplete(HttpContext httpContext, byte[] capturedRequest)
		{
		    httpContext.Items["x-telrario-captured-request-bytes"] = capturedRequest;
		}

		private void AnalyzeResponse(HttpContext httpContext, HttpRequest httpRequest, HttpResponse httpResponse, IReadOnlyResponseBufferStream bufferStream, RequestData requestData)
		{
            //We want to try to analyze the response only for applicable response types
            if (ResponseDefinition.ShouldContentTypeBeAnalyzed(httpResponse.ContentType))
            {
                // The as cast gives null both when the key was never set and when it holds
                // something other than a byte array.
                var body = httpContext.Items["x-telrario-captured-request-bytes"] as byte[];
                if (body == null)
                {
                    //If for some reason the body wasn't cached, capture it again, but this may not be relevant data
                    body = bufferStream?.GetCapturedBody();
                }
                // The body can still be null here, for example when no buffer stream was created.
                var responseDefinition = _responseDefinitionFactory.CreateResponseDefinition(httpRequest, httpResponse, body);
                Logger.Trace(() => $"AnalyzeResponse - {responseDefinition.RequestUrl}");
                var findings = _responseAnalyzer.Analyze(responseDefinition );

			    // Analysis has already run at this point; findings are only sent when the list is
			    // non-empty and there is request data to attach them to.
			    if (!_assessEnabled || findings == null || findings.Count <= 0 || requestData == null) 
					return;

				_vulnerabilityReporter.SendFindings(requestData, findings);
	        }
        }
	}
}
