/*
 * Records which ASP.NET Web API controller and action handle the current request. Execute takes
 * the action context from the hooked call's first argument. UpdateRequestActivity reads names from
 * it through a WebApiHelper that is created lazily and cached. The results go into the request
 * activity's supplemental data, plus a route signature when route coverage is enabled.
 * Configuration-change events keep that coverage switch current.
 */
using DalteNo.Configurations;
using LanlaTra.Assess;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Sensors;
using DalteNo.Logs;
using System;

namespace LanlaTraNetFramework.Assess.DataFlow.Callbacks
{
    public class WebApiInvokeCallbackAction : IDataFlowAction
    {
        public const string CallbackRuleName = "WebApiInvokeAction";

        private readonly IConfiguration config;
        private readonly IRequestContext requestContext;
        private readonly IAssessContext assessContext;

        /// <summary>
        /// Cached after the first successful Initialize. On failure it stays null and is rebuilt on
        /// the next call.
        /// </summary>
        private WebApiHelper httpControllerHelper;
        private bool rcEnabled;

        public WebApiInvokeCallbackAction(IConfiguration config, IAgentContext agentContext)
        {
            this.config = config;
            this.requestContext = agentContext.Request;
            this.assessContext = agentContext.Assess;

            this.config.ConfigChanged += UpdateConfiguration;
            rcEnabled = config.GetBoolValue("assess.enable") && config.GetBoolValue("agent.route_coverage.enable");
        }

        public void Execute(ref DataFlowContext context)
        {
            var activity = requestContext.Current?.Activity;
            // The type pattern also rejects a null activity. Unlike the MVC action, it returns
            // silently without a warning.
            if (!(activity is RequestActivity requestActivity))
                return;

            // The activity check comes first here, so a missing activity ends the call before this
            // flag is read.
            if (!requestContext.ShouldRequestBeAnalyzed)
                return;

            // A missing or null first argument ends the call before any helper or scope is
            // created.
            if (context.ParamArray.Length == 0 ||
                context.ParamArray[0] == null)
            {
                return;
            }

            var httpContext = context.ParamArray[0];

            UpdateRequestActivity(requestActivity, httpContext);
        }

        private void UpdateRequestActivity(RequestActivity requestActivity, object httpActionContext)
        {
            using (new ScopeHelper(assessContext))
            {
                try
                {
                    if (httpControllerHelper == null)
                    {
                        var localHttpHelper = new WebApiHelper();

                        if (!localHttpHelper.Initialize(httpActionContext))
                            return;

                        httpControllerHelper = localHttpHelper;
                    }

                    // Set on every successful pass, after the helper exists and before any name is
                    // read.
                    TraceHelper.SetPlatform("ASP.NET Web Api", requestContext);

                    var actionDescriptor = httpControllerHelper.GetActionDescriptor(httpActionContext);
                    var controllerName = httpControllerHelper.GetControllerName(httpActionContext);
                    var actionName = httpControllerHelper.GetActionName(httpActionContext);

                    // Stored without checking for empty values. Because GetOrAdd is used, an
                    // existing key keeps its first value.
                    requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebApiAction, p => actionDescriptor);
                    requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebApiController, p => controllerName);
                    requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebApiRoute, p => actionName);

                    // if rc is enabled, update the route observed property on the Request Activity
                    if (rcEnabled)
                    {
                        // Example: controller "Orders", action descriptor "Get" and parameters
                        // "System.Int32" give "Orders.Get(System.Int32)".
                        var parameters = httpControllerHelper.GetParameters(httpActionContext);

                        var actionMethod = controllerName + "." + actionDescriptor + "(" + parameters + ")";

                        requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, p => actionMethod);

                        Logging.LogVerbose(() => $"{nameof(WebApiInvokeCallbackAction)}.WebApiControllerInvokeAction - " +
                                                 $"coverage observed {actionMethod}");
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the helper are logged and swallowed, so the hooked call
                    // continues.
                    Logging.LogError($"{nameof(WebApiInvokeCallbackAction)}." +
                                     "WebApiControllerInvokeAction: " +
                                     $"Error getting Web API properties. Error:{ex}.");
                    return;
                }
            }
        }

        private void UpdateConfiguration(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only changes to either coverage key trigger a re-read. The field then holds both
            // flags combined with AND.
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                rcEnabled = config.GetBoolValue("assess.enable") && config.GetBoolValue("agent.route_coverage.enable");
            }
        }
    }
}
