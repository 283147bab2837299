/*
 * Hooks the end of each ASP.NET request to run assess work while the assess.enable setting is on.
 * The constructor subscribes to configuration changes and caches two boolean settings, which
 * EndRequest reads on every request. EndRequest sends a non-null response through the response
 * analyzer and passes any findings to the vulnerability reporter. It also records the response
 * content type on the request activity, optionally saves testing data, and finally hands the
 * thread's source and propagation event counts to the limit tracker. Dispose removes the
 * configuration subscription.
 */
#region Using Directives

using System;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Protect;
using LanlaTra.Telemetry.Assess;

#endregion

namespace LanlaTra.AspNet.Product.Assess
{
    /// <summary>
    /// The individual listener for AspNet assess.
    /// </summary>
    public class AssessPipelineListener : IAspNetPipelineListener, IDisposable
    {
        /// <summary>
        /// Cached copies of settings, refreshed by Configure, so per-request code does not query
        /// configuration.
        /// </summary>
        private bool _assessEnabled;
        private bool _testingFindingResults;

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IConfiguration _config;
        private readonly IResponseAnalyzer _responseAnalyzer;
        private readonly ITestUtilityVulnerabilityHelper _testUtilityVulnerabilityHelper;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IEventLimitTracker _eventLimitTracker;

        public AssessPipelineListener(
            IThreadDataContainer threadDataContainer,
            IConfiguration config,
            IResponseAnalyzer responseAnalyzer,
            ITestUtilityVulnerabilityHelper testUtilityVulnerabilityHelper,
            IVulnerabilityReporter vulnerabilityReporter,
            IEventLimitTracker eventLimitTracker)
        {
            _threadDataContainer = threadDataContainer;
            _config = config;
            // The subscription keeps this listener referenced by the configuration object until
            // Dispose removes it.
            _config.ConfigChanged += OnConfigChanged;
            _responseAnalyzer = responseAnalyzer;
            _testUtilityVulnerabilityHelper = testUtilityVulnerabilityHelper;
            _vulnerabilityReporter = vulnerabilityReporter;
            _eventLimitTracker = eventLimitTracker;
            // Initial read, so both flags hold current values before any change event arrives.
            Configure();
        }

        private void Configure()
        {
            _assessEnabled = _config.GetBoolValue("assess.enable");
            _testingFindingResults = _config.GetBoolValue("agent.dotnet.secret.testing_finding_results");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only a change to assess.enable triggers a re-read, and Configure then reloads both
            // flags, so a change to the testing flag alone takes effect at the next assess.enable
            // change.
            if (e.ChangedContainsAny(new[] { "assess.enable" }))
            {
                Configure();
            }
        }

        #region IAspNetPipelineListener Overrides

        /// <summary>
        /// Nothing is done at request start; all assess work happens in EndRequest.
        /// </summary>
        public void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo) { }

        public void EndRequest(
            HttpContextBase httpContext,
            ProtectInfo protectInfo,
            ResponseDefinition response)
        {
            // When assess is off, none of the steps below run, including event-limit tracking.
            if (!_assessEnabled) return;

            var request = protectInfo.RequestData;
            var requestActivity = protectInfo.RequestActivity;
            if (response != null)
            {
                RunResponseBasedAnalysis(request, requestActivity, response);
            }
            else
            {
                // The lambda defers building the message until debug logging is actually on.
                Logger.Debug(() => $"Response null at {nameof(AssessPipelineListener)}.{nameof(EndRequest)} " +
                                   $"for request: {request?.Uri}");
            }

            // The content type is recorded whenever both activity and response exist, even when
            // the response definition was null or analysis skipped its content type.
            if (requestActivity != null && httpContext?.Response != null)
            {
                requestActivity.AddViewTechnology(httpContext.Response.ContentType);
            }

            // Runs whatever the analysis outcome; the method itself checks the testing flag and
            // null arguments.
            SaveTestingFindingResults(request, requestActivity);

            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            // A missing assess context counts as zero events of each kind, so a null context
            // tracks (0, 0).
            _eventLimitTracker.Track(assessContext?.SourceEventCount ?? 0, assessContext?.PropagationEventCount ?? 0);
        }
        
        private void RunResponseBasedAnalysis(
            RequestData request,
            RequestActivity requestActivity,
            ResponseDefinition response)
        {
            // Content types rejected by this filter skip both the analyzer and the reporter.
            if (!ResponseDefinition.ShouldContentTypeBeAnalyzed(response.ResponseContentType))
            {
                return;
            }

            Logger.Debug(() => $"Running response-based analysis rules against for url: {response.RequestUrl}");

            var findings = _responseAnalyzer.Analyze(response);
            // A null or empty result means nothing to report, so the reporter is not called.
            if (findings != null && findings.Count > 0)
            {
                _vulnerabilityReporter.SendFindings(findings, request, requestActivity, VulnerabilitySource.ResponseAnalysis);
            }
        }

        private void SaveTestingFindingResults(RequestData request, RequestActivity activity)
        {
            if (!_testingFindingResults || request == null || activity == null)
            {
                return;
            }

            _testUtilityVulnerabilityHelper.AddRequestEndDataToMetadata(request, activity);
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// The _disposed flag makes repeated calls harmless; the event handler is removed only when
        /// disposing is true, as when called from Dispose().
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
        
        private bool _disposed = false;

        #endregion

        /// <summary>
        /// Static, so every instance shares this one logger.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("AssessPipelineListener");
    }
}
