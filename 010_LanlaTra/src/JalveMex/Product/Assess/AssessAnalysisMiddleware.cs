/*
 * Wraps the downstream request pipeline so that requests selected for analysis get tracked and
 * checked, and the work at request end runs even when the downstream code throws. Before calling
 * next, Process records the request start and registers request sources. When body capture is
 * requested, it also swaps the response body for a ResponseBufferStream. HandleRequestEnd then
 * runs from a finally block. It analyzes the captured body, records the view technology and
 * metadata, reports activity for non-404 responses, tracks event counts and closes the assess
 * context. The capture callback and AnalyzeResponse share the captured bytes through an
 * HttpContext.Items entry.
 */
using DalteNo.Configurations;
using LanlaTra;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Startup.Platform;
using LanlaTra.Telemetry.Assess;
using JalveMex.Framework;
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Threading.Tasks;
using LogManager = DalteNo.Logs.NLogManager;
using ResponseCaptureDecision = LanlaTra.Model.ResponseCaptureDecision;

namespace JalveMex.Product.Assess
{
    public class AssessAnalysisMiddleware : IAssessAnalysisMiddleware
    {
        private static readonly ILogger Logger = LogManager.CreateLogger(nameof(AssessAnalysisMiddleware));
        private readonly ISourceProcessor _sourceProcessor;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IAssessNetCoreResponseDefinitionFactory _responseDefinitionFactory;
        private readonly ITestUtilityVulnerabilityHelper _vulnerabilityHeaderHelper;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IApplicationActivityTracker _activityTracker;

        private readonly IAssessScopeHelper _assessScopeHelper;
        /// <summary>
        /// Read once in the constructor, so a configuration change after construction has no effect
        /// on this instance.
        /// </summary>
        private readonly bool _assessEnabled;
        private readonly IResponseAnalyzer _responseAnalyzer;
        private readonly IEventLimitTracker _eventLimitTracker;

        public AssessAnalysisMiddleware(IConfiguration config, IAssessScopeHelper assessScopeHelper, ISourceProcessor sourceProcessor, IThreadDataContainer threadDataContainer, IAssessNetCoreResponseDefinitionFactory responseDefinitionFactory, ITestUtilityVulnerabilityHelper vulnerabilityHeaderHelper, ISensorsEnvironment sensorsEnvironment, IVulnerabilityReporter vulnerabilityReporter, IApplicationActivityTracker activityTracker, IResponseAnalyzer responseAnalyzer, IEventLimitTracker eventLimitTracker)
        {
            _sourceProcessor = sourceProcessor;
            _threadDataContainer = threadDataContainer;
            _responseDefinitionFactory = responseDefinitionFactory;
            _vulnerabilityHeaderHelper = vulnerabilityHeaderHelper;
            _sensorsEnvironment = sensorsEnvironment;
            _vulnerabilityReporter = vulnerabilityReporter;
            _activityTracker = activityTracker;

            _assessScopeHelper = assessScopeHelper;
            _assessEnabled = config.GetBoolValue("assess.enable");
            _responseAnalyzer = responseAnalyzer;
            _eventLimitTracker = eventLimitTracker;
        }

        public async Task Process(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            var request = context.Request;
            var response = context.Response;
            ResponseBufferStream bufferStream = null;

            // Both Process and HandleRequestEnd test the same two conditions. A request that fails
            // them is passed straight to next with no tracking, and no end handling is done for
            // it.
            if (responseCaptureDecision.ShouldAnalyzeRequest && _assessEnabled)
            {
                _activityTracker.RecordRequestStart();
                _sourceProcessor.AddSources(context.Request);

                if (responseCaptureDecision.ShouldCaptureResponseBody)
                {
                    // The callback captures this request's context and writes the bytes under the
                    // Items key that AnalyzeResponse reads first. The original body stream is
                    // handed to the buffer so output still reaches the client.
                    bufferStream = new ResponseBufferStream(data => BodyCaptureComplete(context, data), _assessScopeHelper,
                        context.Response.Body);
                    // this will close the previous stream, but content-length on the
                    // underlying stream has already been set so the response will have
                    // only the correct byty count.
                    response.Body = bufferStream;
                }
            }

            try
            {
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                // Running in finally means a downstream exception still triggers end handling.
                // bufferStream is null here whenever the body was not captured.
                HandleRequestEnd(context, request, response, responseCaptureDecision, bufferStream);
            }
        }

        private void HandleRequestEnd(HttpContext context, HttpRequest httpRequest, HttpResponse httpResponse, ResponseCaptureDecision responseCaptureDecision, ResponseBufferStream bufferStream)
        {
            // don't process requests we marked for no analysis
            if (!responseCaptureDecision.ShouldAnalyzeRequest || !_assessEnabled) return;

            try
            {
                // With no thread data, all request-specific steps are skipped. The event limit
                // tracker is still called, with counts of zero.
                var threadData = _threadDataContainer.ThreadData;
                var assessContext = threadData?.AssessContext;

                RequestData request;
                RequestActivity requestActivity;
                // Both the request and its activity must exist, because every step in this block
                // reads one or both of them.
                if (threadData?.Request != null &&
                    threadData?.RequestActivity != null)
                {
                    request = threadData.Request;
                    requestActivity = threadData.RequestActivity;

                    // Response analysis runs only when the body was captured for this request.
                    if (responseCaptureDecision.ShouldCaptureResponseBody) AnalyzeResponse(context, httpRequest, httpResponse, bufferStream, request, requestActivity);

                    try
                    {
                        // Reading ContentType can throw a NullReferenceException. It is caught
                        // here so the metadata and activity steps below still run.
                        requestActivity?.AddViewTechnology(httpResponse?.ContentType);
                    }
                    catch (NullReferenceException e)
                    {
                        Logger.Warn($"A handled exception occurred when accessing HttpResponse.ContentType. {e}");
                    }

                    _vulnerabilityHeaderHelper.AddRequestEndDataToMetadata(request, requestActivity);

                    if (context.Response.StatusCode != 404)
                    {
                        // Don't send activity for 404's.
                        // A lot of sites have missing resources for various reasons.
                        // We don't want to get slammed with a bunch of 404 resources that the customer can't control.
                        var userAgent = request?.GetHeaderValue("User-Agent");
                        // A null assess context yields null input sources, which are passed to the
                        // converter as they are.
                        var inputSources = EventSourceConverter.Convert(assessContext?.InputSources);
                        _activityTracker.RecordRequestEnd(
                            request,
                            requestActivity,
                            userAgent,
                            _sensorsEnvironment.AppInfo.EndorsedSessionId,
                            inputSources);
                    }

                }

                // Runs whether or not request data was found. A missing context counts as zero
                // source events and zero propagation events.
                _eventLimitTracker.Track(assessContext?.SourceEventCount ?? 0, assessContext?.PropagationEventCount ?? 0);

                // trigger complete operations for contexts opened by the agent
                assessContext?.HandleRequestEnd();

            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so a failure here never replaces the outcome
                // of the downstream pipeline.
                Logger.Error(e, "Failed to process request end");
            }
        }

        /// <summary>
        /// Receives the bytes from ResponseBufferStream and stores them under the key that
        /// AnalyzeResponse checks before falling back to the stream.
        /// </summary>
        private void BodyCaptureComplete(HttpContext httpContext, byte[] capturedRequest)
        {
            httpContext.Items["x-telrario-captured-request-bytes"] = capturedRequest;
        }

        /// <summary>
        /// Builds a response definition from the request data, the response and the captured body,
        /// then runs the analyzer on it. Any findings go to the reporter tagged as response
        /// analysis.
        /// </summary>
        private void AnalyzeResponse(HttpContext httpContext, HttpRequest httpRequest, HttpResponse httpResponse, IReadOnlyResponseBufferStream bufferStream, RequestData requestData, RequestActivity requestActivity)
        {
            try
            {
                // A content type that is not eligible ends the analysis here. If reading
                // ContentType throws instead, the warning is logged and analysis continues.
                if (!ResponseDefinition.ShouldContentTypeBeAnalyzed(httpResponse.ContentType)) return;
            }
            catch (NullReferenceException e)
            {
                Logger.Warn($"A handled exception occurred when accessing HttpResponse.ContentType. {e}");
            }

            // Grab the response body. If this is a GraphQL or gRPC request we'll get the body through the callback parameter,
            //    if this is a REST request, then we'll request the body from the bufferstream instead of the callback
            var capturedRequest = httpContext.Items["x-telrario-captured-request-bytes"] as byte[];
            // The stored callback bytes take priority. The stream's own captured body is read only
            // when no bytes were stored for this request.
            if (capturedRequest == null) capturedRequest = bufferStream?.GetCapturedBody();

            var responseDefinition = _responseDefinitionFactory.CreateResponseDefinition(requestData, httpResponse, capturedRequest);
      Logger.Trace(() => $"AnalyzeResponse - {responseDefinition.RequestUrl}");
      var findings = _responseAnalyzer.Analyze(responseDefinition);
            // A null result makes the comparison false, so nothing is sent for either null or
            // empty findings.
            if (findings?.Count > 0)
            {
                // send the response findings to the reporter
                _vulnerabilityReporter.SendFindings(findings, requestData, requestActivity, VulnerabilitySource.ResponseAnalysis);
            }
        }

    }
}
