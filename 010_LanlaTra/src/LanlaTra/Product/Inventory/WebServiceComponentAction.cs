using System;
using System.Collections.Concurrent;
using DalteNo.Configurations;
using DalteNo.Extensions;
using DalteNo.Telemetry.Clients;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Sensors.Model;
using LanlaTra.Product.Assess.Findings;

namespace LanlaTra.Product.Inventory
{
    /// <summary>
    /// Records an outbound web service call as an inventory component. Execute reads the URL from
    /// the location named by the rule and accepts it either as a Uri or as a string.
    /// AddWebServiceComponent normalizes the URL and gives it a scheme. It drops URLs aimed at the
    /// telemetry endpoint or at the configured api.url, then records the rest with the activity
    /// tracker and on the current request.
    /// </summary>
    public class WebServiceComponentAction : IDataflowAction
    {
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(WebServiceComponentAction));

        private readonly ComponentWsRule _rule;
        private readonly IApplicationActivityTracker _activityTracker;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly string _apiUrl;

        public WebServiceComponentAction(
            ComponentWsRule rule, 
            IApplicationActivityTracker activityTracker,
            IThreadDataContainer threadDataContainer,
            IConfiguration config)
        {
            _rule = rule;
            _activityTracker = activityTracker;
            _threadDataContainer = threadDataContainer;
            // Read once at construction, so a later change to api.url reaches only actions created
            // after that change.
            _apiUrl = config.GetStringValue("api.url");
        }

        public void Execute(ref DataflowContext context)
        {
            Logger.Debug("Execute: " + context.RuleId);

            var url = context.GetSpecifiedObject(_rule.UrlLocation);

            // A Uri with an empty OriginalString is skipped, but any other Uri is passed on as its
            // original text.
            if (url is Uri u)
            {
                if (string.IsNullOrEmpty(u.OriginalString))
                {
                    return;
                }

                AddWebServiceComponent(u.OriginalString);
            }

            // FYI null works with 'as' keyword and assigns var as null
            if (url is string s)
            {
                AddWebServiceComponent(s);
            }
        }

        private void AddWebServiceComponent(string url)
        {
            var toBeNormalized = url;
            var normalizedUrl = UrlUtil.NormalizeURI(toBeNormalized);

            if (!normalizedUrl.StartsWith("http"))
            {
                normalizedUrl = "http://" + normalizedUrl;
            }

            // The api.url test applies only when that setting has a non-blank value.
            if (normalizedUrl.StartsWith(TelemetryClientFactory.TelemetryUri) ||
                (string.IsNullOrWhiteSpace(_apiUrl) == false && 
                                         normalizedUrl.StartsWith(_apiUrl)))
            {
                return;
            }

            // The tracker is updated even when no request is active.
            _activityTracker.AddWsComponent(normalizedUrl);

            var requestActivity = _threadDataContainer.ThreadData.RequestActivity;

            // The null-conditional skips the per-request supplemental data outside a request,
            // leaving only the application-wide record made above.
            requestActivity?.AddOrUpdateSupplementalData(
                FindingProperties.WebServiceComponent,
                normalizedUrl);

            Logger.Trace(() => { return $"Adding WS event for url: {toBeNormalized} (Normalized: {normalizedUrl})"; });
        }
    }
}
