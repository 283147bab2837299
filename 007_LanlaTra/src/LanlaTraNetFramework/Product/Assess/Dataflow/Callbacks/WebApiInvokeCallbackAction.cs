/*
 * Captures ASP.NET Web API endpoint details for the request being analyzed on the current thread
 * and attaches them to its request activity. Execute filters out calls with no activity,
 * unanalyzed threads or no arguments, then passes the first argument to
 * WebApiControllerInvokeAction. That method records the action, controller and route and, when
 * route coverage is on, a route signature plus the controller configuration for route discovery.
 * The coverage flag is computed from two config keys in the constructor and recomputed by
 * OnConfigChanged until Dispose unsubscribes it.
 */
using System;
using System.Threading.Tasks;
using DalteNo.Configurations;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi;
using NLog;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Callbacks
{
    public class WebApiInvokeCallbackAction : IDataflowAction, IDisposable
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("WebApiInvokeCallbackAction");
        public const string CallbackRuleName = "WebApiInvokeAction";
        private readonly IConfiguration _config;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IWebApiConfigurationPublisher _webApiConfigurationPublisher;
        private readonly IWebApiEndpointBuilder _webApiEndpointBuilder;

        private bool _routeCoverageEnabled;

        public WebApiInvokeCallbackAction(IConfiguration config, 
            IAssessScopeHelper assessScopeHelper, 
            IThreadDataContainer threadDataContainer, 
            IWebApiConfigurationPublisher webApiConfigurationPublisher,
            IWebApiEndpointBuilder webApiEndpointBuilder)
        {
            _config = config;
            _assessScopeHelper = assessScopeHelper;
            _threadDataContainer = threadDataContainer;
            _webApiConfigurationPublisher = webApiConfigurationPublisher;
            _webApiEndpointBuilder = webApiEndpointBuilder;

            //need these conditions when setting the _routeCoverageEnabled flag
            //if asess is enabled AND routecoverage is enabled then natuarally the routecoverage would not be disabled BUT
            //given the infrastructure later on we cant assume that order will be guaranteed so do proper checks here
            _routeCoverageEnabled = _config.GetBoolValue("assess.enable")
                                    && _config.GetBoolValue("agent.route_coverage.enable");
            // The subscription keeps this instance reachable from the configuration until Dispose
            // removes it.
            _config.ConfigChanged += OnConfigChanged;
        }
        
        /// <summary>
        /// DataflowActionDelegate to grab web api caller information and route it to the appropriate method.
        /// </summary>
        /// <param name="context"></param>
        public void Execute(ref DataflowContext context)
        {
            var threadData = _threadDataContainer.ThreadData;
            var activity = threadData.RequestActivity;
            
            // Each check returns quietly, so a call outside a request, on a thread excluded from
            // analysis, or with an empty argument array records nothing.
            if (!(activity != null))
                return;
            
            if (!threadData.ShouldThreadBeAnalyzed)
                return;
            
            if (!(context.ParamArray.Length != 0))
                return;
            
            // Only the first intercepted argument is used, as the action context handed to the
            // endpoint builder.
            var actionContext = context.ParamArray[0];
            
            WebApiControllerInvokeAction(activity, actionContext);
        }

        private void WebApiControllerInvokeAction (RequestActivity activity, object actionContext)
        {
            // The scope opened here with true lasts until this method returns, covering both the
            // endpoint building and the publisher call.
            using var scopeHelper = _assessScopeHelper.StartScope(true);

            WebApiEndpoint webApiEndpoint = default; 
            try
            {
                activity.SetPlatform("ASP.NET Web Api");
                
                webApiEndpoint = _webApiEndpointBuilder.Build(actionContext);
                
                // These three values are written before the route coverage check, so they are
                // recorded whether or not coverage is enabled.
                activity.AddOrUpdateSupplementalData(FindingProperties.WebApiAction, webApiEndpoint.Action);
                activity.AddOrUpdateSupplementalData(FindingProperties.WebApiController, webApiEndpoint.Controller);
                activity.AddOrUpdateSupplementalData(FindingProperties.WebApiRoute, webApiEndpoint.Route);

                if (_routeCoverageEnabled) 
                {
                    // For example, Controller "Orders", Action "Get" and Parameters "id" give
                    // "Orders.Get(id)".
                    var routeSignature = webApiEndpoint.Controller + "."
                                                                   + webApiEndpoint.Action
                                                                   + "("
                                                                   + webApiEndpoint.Parameters
                                                                   + ")";
                    
                    activity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, 
                        routeSignature);

                    // The lambda overload means the message string is only built when trace
                    // logging is enabled.
                    Logger.Trace(() => "Coverage - Observed " + routeSignature);
                    
                    // Publisher checks if route has already been mapped so no need to unnecessarily Task.Run for configuration
                    if (!_webApiConfigurationPublisher.IsReady) 
                    {
                        // Configuration is fetched only while the publisher reports it is not
                        // ready, so once it is ready each call skips this lookup.
                        var controllerConfiguration = _webApiEndpointBuilder.GetControllerConfiguration(actionContext);
                        // A null configuration is not passed on, leaving the publisher as it was.
                        if (controllerConfiguration != null)
                        {
                            Logger.Trace(() => "Set Http configuration for route discovery");
                            _webApiConfigurationPublisher.OnHttpConfigurationReady(controllerConfiguration);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and not rethrown, and values already added to the activity
                // before the failure stay in place.
                Logger.Error(e, "Error getting Web API properties.");
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // The flag is recomputed only when one of its own keys changed, and then from the
            // current values of both, so both must be true for coverage to be on.
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                _routeCoverageEnabled = _config.GetBoolValue("assess.enable")
                                        && _config.GetBoolValue("agent.route_coverage.enable");
            }
        }

        /// <summary>
        /// Removes the handler added in the constructor; after this, config changes no longer
        /// update the route coverage flag.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
