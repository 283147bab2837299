/*
 * Hooks Assess work into the ASP.NET request pipeline, gated by two configuration flags that are
 * read at construction and read again on configuration change. BeginRequest turns on response
 * buffering when the finding header is enabled. EndRequest runs response analysis and reports any
 * findings, then adds the finding metadata header and records event counts. The listener
 * subscribes to the configuration's ConfigChanged event when it is built and unsubscribes on
 * Dispose.
 */
using System;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Assess.Wrappers;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Telemetry.Assess;
using NLog;

namespace LanlaTra.AspNet.Assess
{
    public class AssessPipelineListener : IAspNetPipelineListener, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AssessPipelineListener");

        /// <summary>
        /// Both flags are plain fields rewritten by Configure from the ConfigChanged handler, so a
        /// request can see values read before or after a change.
        /// </summary>
        private bool _assessEnabled;
        private bool _vulnerabilityHeaderEnabled;

        private readonly IAssessContext _assessContext;
        private readonly IConfiguration _config;
        private readonly IResponseAnalyzer _responseAnalyzer;
        private readonly ITestUtilityVulnerabilityHelper _vulnerabilityHeaderHelper;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IEventLimitTracker _eventLimitTracker;

        private bool _disposed;

        public AssessPipelineListener(
            IAssessContext assessContext,
            IConfiguration config,
            IResponseAnalyzer responseAnalyzer,
            ITestUtilityVulnerabilityHelper vulnerabilityHeaderHelper,
            IVulnerabilityReporter vulnerabilityReporter,
            IEventLimitTracker eventLimitTracker)
        {
            _assessContext = assessContext;
            _config = config;
            _responseAnalyzer = responseAnalyzer;
            _vulnerabilityHeaderHelper = vulnerabilityHeaderHelper;
            _vulnerabilityReporter = vulnerabilityReporter;
            _eventLimitTracker = eventLimitTracker;

            // Subscribing before the first Configure call means a change raised during
            // construction still reaches the handler.
            _config.ConfigChanged += OnConfigChanged;
            Configure();
        }

        private void Configure()
        {
            _assessEnabled = _config.GetBoolValue("assess.enable");
            _vulnerabilityHeaderEnabled = _config.GetBoolValue("agent.dotnet.secret.finding_header");
        }

        /// <summary>
        /// Both flags are read again only when assess.enable is among the changed keys; a change to
        /// the finding-header key alone does not trigger Configure here.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable"))
            {
                Configure();
            }
        }

        /// <summary>
        /// Does nothing unless both Assess and the finding header are enabled.
        /// </summary>
        public void BeginRequest(HttpContextBase httpContext, RequestData request)
        {
            if (_assessEnabled)
            {
                if (_vulnerabilityHeaderEnabled)
                {
                    // Buffering holds the response in memory so the header added later in
                    // EndRequest can still be written before the output is sent.
                    httpContext.Response.BufferOutput = true;
                }
            }
        }

        /// <summary>
        /// When Assess is disabled, nothing runs, including event tracking. A null response only
        /// skips analysis; the header step and the tracking still run.
        /// </summary>
        public void EndRequest(HttpContextBase httpContext, RequestData request, ResponseDefinition response)
        {
            if (_assessEnabled)
            {
                if (response == null)
                {
                    Logger.Debug(() => "Response null at AssessPipelineListener.EndRequest for request: " + request?.Uri);
                }
                else
                {
                    RunResponseBasedAnalysis(request, response);
                }

                AddVulnerabilityHeader(httpContext, request);

                // Records this request's source event count and propagation event count from the
                // shared Assess context.
                _eventLimitTracker.Track(_assessContext.GetSourceEventCount(), _assessContext.PropagationEventCount);
            }
        }

        private void RunResponseBasedAnalysis(RequestData request, ResponseDefinition response)
        {
            // Responses whose content type the shared rule rejects are never passed to the
            // analyzer.
            if (ResponseDefinition.ShouldContentTypeBeAnalyzed(response.ResponseContentType))
            {
                Logger.Debug(() => "Running response-based analysis rules against for url: " + response.RequestUrl);

                var findings = _responseAnalyzer.Analyze(response);
                // A null or empty result sends nothing to the reporter.
                if (findings != null && findings.Count > 0)
                {
                    _vulnerabilityReporter.SendFindings(request, findings);
                }
            }
        }

        private void AddVulnerabilityHeader(HttpContextBase httpContext, RequestData request)
        {
            if (!_vulnerabilityHeaderEnabled)
            {
                return;
            }

            // Requests with no activity get no header, even when the feature is enabled.
            var requestActivity = request.Activity;
            if (requestActivity == null)
            {
                return;
            }

            _vulnerabilityHeaderHelper.AddRequestEndDataToMetadata(requestActivity, new AspnetResponseWrapper(httpContext.Response));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release managed and unmanaged resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _config.ConfigChanged -= OnConfigChanged;
            }

            _disposed = true;
        }
    }
}
