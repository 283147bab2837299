/*
 * Wraps the rest of the OWIN pipeline so that, when a request is chosen for analysis and assess is
 * enabled, input sources are added first, the response is analyzed only once, and end-of-request
 * bookkeeping runs afterward. Response analysis is hooked to the headers-sending callback and
 * tried again in the finally block. A per-call AssessAnalysisContext flag shared by both paths
 * makes whichever runs first the only one that analyzes. Analysis reads thread data from the
 * container, sends findings to the reporter, records the view technology and adds request-end
 * metadata. After the downstream call, the request end, the event counts and the assess context's
 * request-end handling are recorded.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Owin.Framework;
using LanlaTra.Owin.Framework.Factories;
using LanlaTra.Owin.Product.Assess.Dataflow.Source;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Startup.Platform;
using LanlaTra.Telemetry.Assess;
using Microsoft.Owin;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanlaTra.Owin.Product.Assess
{
    /// <summary>
    /// An instance holds only injected services and a flag read once at construction; per-request
    /// state lives in locals and in an AssessAnalysisContext created inside Process.
    /// </summary>
    public class AssessAnalysisMiddleware : IAssessAnalysisMiddleware
    {
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly ISourceProcessor _sourceProcessor;
        private readonly ResponseDefinitionFactory _responseDefinitionFactory;
        private readonly IResponseAnalyzer _responseAnalyzer;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITestUtilityVulnerabilityHelper _vulnerabilityHeaderHelper;
        private readonly IApplicationActivityTracker _activityTracker;
        private readonly IEventLimitTracker _eventLimitTracker;
        /// <summary>
        /// Read once from "assess.enable" in the constructor; when false, Process only forwards to
        /// next and does no analysis or bookkeeping.
        /// </summary>
        private readonly bool _assessEnabled;

        private static readonly ILogger Logger = NLogManager.CreateLogger("AssessAnalysisMiddleware");

        public AssessAnalysisMiddleware(
            IConfiguration config,
            IAssessScopeHelper assessScopeHelper,
            ISourceProcessor sourceProcessor,
            ResponseDefinitionFactory responseDefinitionFactory,
            IThreadDataContainer threadDataContainer,
            IVulnerabilityReporter vulnerabilityReporter,
            ISensorsEnvironment sensorsEnvironment,
            ITestUtilityVulnerabilityHelper vulnerabilityHeaderHelper,
            IApplicationActivityTracker activityTracker,
            IResponseAnalyzer responseAnalyzer,
            IEventLimitTracker eventLimitTracker)
        {
            _assessScopeHelper = assessScopeHelper;
            _sourceProcessor = sourceProcessor;
            _responseDefinitionFactory = responseDefinitionFactory;
            _responseAnalyzer = responseAnalyzer;
            _threadDataContainer = threadDataContainer;
            _vulnerabilityReporter = vulnerabilityReporter;
            _sensorsEnvironment = sensorsEnvironment;
            _vulnerabilityHeaderHelper = vulnerabilityHeaderHelper;
            _activityTracker = activityTracker;
            _eventLimitTracker = eventLimitTracker;

            _assessEnabled = config.GetBoolValue("assess.enable");
        }

        /// <summary>
        /// Runs the downstream delegate between a setup phase and a finally phase; both phases act
        /// only when the decision says to analyze the request and assess is enabled.
        /// </summary>
        public async Task Process(NextAnalysisDelegate next, IOwinContext context, ResponseCaptureDecision responseCaptureDecision,
            Func<IDictionary<string, object>, Task> app)
        {
            IOwinRequest request = context.Request;
            IOwinResponse response = context.Response;
            // Created per call and captured by both the headers callback and the finally block, so
            // they share one ResponseAnalysisExecuted flag.
            var analysisContext = new AssessAnalysisContext();
            IThreadData threadData;

            // Passed to StartScope in the headers callback; the value is always true.
            const bool createContext = true;

            if (responseCaptureDecision.ShouldAnalyzeRequest)
            {
                if (_assessEnabled)
                {
                    _activityTracker.RecordRequestStart();

                    // Sources are added before next runs, so they are in place while the
                    // application handles the request.
                    _sourceProcessor.AddSources(request);

                    // The delegate runs when headers are about to be sent, which can happen before
                    // next completes; its state argument is null and unused.
                    response.OnSendingHeaders(delegate
                    {
                        // based on OWIN RFC, OnSendingHeaders() callback can be called multiple times. 
                        using (_assessScopeHelper.StartScope(createContext))
                        {
                            // The flag is set before AnalyzeResponse is called, so a repeated
                            // callback or the finally block skips analysis even if this call
                            // throws.
                            if (!analysisContext.ResponseAnalysisExecuted)
                            {
                                // Set this to true before executing anything.
                                analysisContext.ResponseAnalysisExecuted = true;
                                AnalyzeResponse(request, response);
                            }
                        }
                    }, null);
                }
            }

            try
            {
                // Exceptions from the pipeline still propagate; the finally block only adds the
                // fallback analysis and the end-of-request bookkeeping.
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                if (responseCaptureDecision.ShouldAnalyzeRequest)
                {
                    if (_assessEnabled)
                    {
                        // Response analysis does not occur
                        // when the application throws an exception.  Executing
                        // it here is the final attempt.
                        if (!analysisContext.ResponseAnalysisExecuted)
                        {
                            analysisContext.ResponseAnalysisExecuted = true;
                            AnalyzeResponse(request, response);
                        }

                        // Thread data is read after next returns, so it reflects what was stored
                        // on this thread during the request; AssessContext may be null, hence the
                        // null-conditional uses below.
                        threadData = _threadDataContainer.ThreadData;
                        var assessContext = threadData.AssessContext;

                        // If this is an error response, it's not the end of a client httpRequest.
                        // Do not add activity because it would overwrite the real activity.

                        if (threadData.Request != null && context.Response.StatusCode != 404)
                        {
                            // The user agent comes from the stored request data, not from the OWIN
                            // request.
                            string userAgent = threadData.Request.GetHeaderValue("User-Agent");

                            var inputSources = EventSourceConverter.Convert(assessContext?.InputSources);

                            _activityTracker.RecordRequestEnd(threadData.Request, threadData.RequestActivity, userAgent,
                                _sensorsEnvironment.AppInfo.EndorsedSessionId, inputSources);
                        }

                        // With no assess context both counts fall back to 0, so the tracker is
                        // still called once per analyzed request.
                        _eventLimitTracker.Track(assessContext?.SourceEventCount ?? 0, assessContext?.PropagationEventCount ?? 0);

                        // Runs last, after the counts have already been read from the context.
                        assessContext?.HandleRequestEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Assess response analysis
        /// </summary>
        private void AnalyzeResponse(IOwinRequest httpRequest, IOwinResponse httpResponse)
        {
            // Stays null if the response is null or reading ContentType throws; a null type is not
            // filtered out, so analysis still proceeds.
            string contentType = null;

            // since we are running this during onsend, the response could be gone away
            try
            {
                contentType = httpResponse?.ContentType;
            }
            catch (NullReferenceException nullReferenceException)
            {
                Logger.Warn($"A handled exception occurred when accessing HttpResponse.ContentType. {nullReferenceException}");
            }

            // Only a known content type that ResponseDefinition rejects ends the method early,
            // before any definition is built or metadata is added.
            if (contentType != null && !ResponseDefinition.ShouldContentTypeBeAnalyzed(contentType))
            {
                return;
            }

            var responseDefinition = _responseDefinitionFactory.Create(httpRequest, httpResponse);
            Logger.Trace(() => "AnalyzeResponse - " + responseDefinition.RequestUrl);

            // Findings are sent only when the list is non-empty and request data is still present;
            // a null result sends nothing.
            List<FindingSensors> results = _responseAnalyzer.Analyze(responseDefinition);

            IThreadData threadData = _threadDataContainer.ThreadData;
            if (_assessEnabled && results != null && results.Count > 0)
            {
                if (_threadDataContainer.ThreadData.Request != null)
                {
                    _vulnerabilityReporter.SendFindings(results, threadData.Request,
                        threadData.RequestActivity, VulnerabilitySource.ResponseAnalysis);
                }
            }

            // Runs whether or not there were findings, and contentType may still be null here.
            threadData.RequestActivity?.AddViewTechnology(contentType);

            // Reached on every path that passes the content-type filter.
            AddRequestEndDataToMetadata();
        }

        private void AddRequestEndDataToMetadata()
        {
            // Both the request data and the activity must exist; otherwise only a warning is
            // logged and no metadata is saved.
            var threadData = _threadDataContainer.ThreadData;
            if (threadData.Request == null || threadData.RequestActivity == null)
            {
                Logger.Warn("The RequestData or RequestActivity no longer exists, saving metadata will be suppressed.");
                return;
            }

            _vulnerabilityHeaderHelper.AddRequestEndDataToMetadata(
                threadData.Request, threadData.RequestActivity);
        }

        /// <summary>
        /// Holds the per-call flag shared by the headers callback and the finally block in Process.
        /// </summary>
        private class AssessAnalysisContext
        {
            public bool ResponseAnalysisExecuted { get; set; }

            /// <summary>
            /// Returns true only on the first call and marks the analysis as executed, e.g. the
            /// first call returns true and the second returns false.
            /// </summary>
            public bool TryExecuteAnalysis()
            {
                bool shouldExecute = !ResponseAnalysisExecuted;
                ResponseAnalysisExecuted = true;
                return shouldExecute;
            }
        }
    }
}
