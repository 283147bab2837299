/*
 * Handles a data-flow callback raised when a Web API controller action is invoked. It tags the
 * current request activity with the platform and with the action, controller and route built from
 * the callback's first argument. When route coverage is on, it also records an observed route
 * signature. Until the configuration publisher reports ready, it also passes the publisher the
 * controller's HTTP configuration for route discovery. The coverage flag is set in the constructor
 * and recomputed by a config-change handler, which Dispose unsubscribes.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Findings;
using LanlaTraNetFramework.RouteCoverage;
using LanlaTraNetFramework.RouteCoverage.WebApi;
using System;
using DalteNo.Configurations;
using NLog;

namespace LanlaTraNetFramework.Assess.DataFlow.Callbacks
{
    public class WebApiInvokeCallbackAction : IDataFlowAction, IDisposable
    {
        public const string CallbackRuleName = "WebApiInvokeAction";

        private static readonly ILogger Logger = NLogManager.CreateLogger("WebApiInvokeCallbackAction");

        private readonly IConfiguration _config;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IRequestContext _requestContext;
        private readonly IWebApiConfigurationPublisher _webApiConfigurationPublisher;
        private readonly IWebApiEndpointBuilder _webApiEndpointBuilder;
        /// <summary>
        /// True only when assess.enable is false and agent.route_coverage.enable is true, so
        /// coverage data is gathered only while assess is off.
        /// </summary>
        private bool _routeCoverageEnabled;

        public WebApiInvokeCallbackAction(
            IConfiguration config,
            IAssessScopeHelper assessScopeHelper,
            IRequestContext requestContext,
            IWebApiConfigurationPublisher webApiConfigurationPublisher,
            IWebApiEndpointBuilder webApiEndpointBuilder
            )
        {
            _config = config;
            _assessScopeHelper = assessScopeHelper;
            _requestContext = requestContext;
            _webApiConfigurationPublisher = webApiConfigurationPublisher;
            _webApiEndpointBuilder = webApiEndpointBuilder;
            // The config keeps a reference to this handler, so Dispose has to run to detach it.
            _config.ConfigChanged += OnConfigChanged;
            _routeCoverageEnabled = _config.GetBoolValue("assess.enable") == false && _config.GetBoolValue("agent.route_coverage.enable");
        }

        public void Execute(ref DataFlowContext context)
        {
            // Work is skipped when there is no current activity, when the request is not analyzed,
            // or when the callback has no arguments, which protects the index below.
            if (_requestContext.Current?.Activity is { } activity &&
                _requestContext.ShouldRequestBeAnalyzed &&
                context.ParamArray.Length > 0)
            {
                var actionContext = context.ParamArray[0];
                WebApiControllerInvokeAction(activity, actionContext);
            }
        }

        private void WebApiControllerInvokeAction(RequestActivity activity, object actionContext)
        {
            // The helper's scope stays open for all the endpoint work and is disposed even when
            // the catch below handles an exception.
            using (_assessScopeHelper.StartScope(true))
            {
                try
                {
                    activity.SetPlatform("ASP.NET Web Api");

                    var endpoint = _webApiEndpointBuilder.Build(actionContext);
                    activity.SupplementalData.GetOrAdd(FindingProperties.WebApiAction, endpoint.Action);
                    activity.SupplementalData.GetOrAdd(FindingProperties.WebApiController, endpoint.Controller);
                    activity.SupplementalData.GetOrAdd(FindingProperties.WebApiRoute, endpoint.Route);

                    if (_routeCoverageEnabled)
                    {
                       // For example, controller Orders, action Get and parameters "int id" give
                       // the signature Orders.Get(int id).
                       var routeSignature = $"{endpoint.Controller}.{endpoint.Action}({endpoint.Parameters})";
                       activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, routeSignature);
                       Logger.Trace(() => $"WebApiInvokeCallbackAction.WebApiControllerInvokeAction - coverage observed {routeSignature}");

                       // A null configuration leaves the publisher not ready, so a later request
                       // tries again until a configuration is found.
                       if (!_webApiConfigurationPublisher.IsReady)
                       {
                           var httpConfiguration = _webApiEndpointBuilder.GetControllerConfiguration(actionContext);
                           if (httpConfiguration != null)
                           {
                               Logger.Trace(() => $"WebApiControllerInvokeAction - Set Http configuration for route discovery");
                               _webApiConfigurationPublisher.OnHttpConfigurationReady(httpConfiguration);
                           }
                       }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "WebApiControllerInvokeAction: Error getting Web API properties.");
                }
            }
        }


        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to other keys are ignored. The rule matches the one in the constructor, and
            // the two must be kept in sync.
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                _routeCoverageEnabled = _config.GetBoolValue("assess.enable") == false && _config.GetBoolValue("agent.route_coverage.enable");
            }
        }

        public void Dispose()
        {
            // Removes the subscription made in the constructor.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
