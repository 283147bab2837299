/*
 * Runs when a Web API controller action is invoked and records the action, controller and route
 * template on the current request's activity. When route coverage is enabled, it also records an
 * observed route signature. Execute filters out requests that are not analyzed and treats the
 * first parameter as the controller. The first controller that initializes a
 * WebApiControllerPropertyGetter successfully sets the cached getter, which is reused for later
 * calls. Errors are logged, not rethrown, so the invoked action is not interrupted.
 */
using System;

using DalteNo.CommonConfig;
using DalteNo.Logs;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;

using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Callbacks
{
    public class WebApiInvokeCallbackAction : IDataFlowAction
    {
        public const string CallbackRuleName = "WebApiInvokeAction";
        private readonly IConfig _config;
        private readonly IRequestContext _requestContext;
        private readonly IAssessContext _assessContext;
        /// <summary>
        /// Stays null until Initialize succeeds on a controller, and is then reused for every later
        /// call.
        /// </summary>
        private WebApiControllerPropertyGetter _webApiQueryData;

        public WebApiInvokeCallbackAction(IConfig config, IAgentContext agentContext)
        {
            _config = config;
            _requestContext = agentContext.Request;
            _assessContext = agentContext.Assess;
        }

        public void Execute(ref DataFlowContext context)
        {
            // This also makes sure Current is non-null before AddWebApiProperties dereferences it.
            if (_requestContext.Current?.Activity == null) return;
            if (!_requestContext.ShouldRequestBeAnalyzed) return;
            if (context.ParamArray.Length == 0 || context.ParamArray[0] == null) return;
            var controller = context.ParamArray[0];
            AddWebApiProperties(controller);
        }

        private void AddWebApiProperties(object ev)
        {
            // The using block disposes the scope on early returns and on exceptions as well.
            using (new ScopeHelper(_assessContext))
            {
                try
                {
                    string action;
                    string controller;
                    string routeTemplate;
                    // When the getter cannot be initialized, nothing is recorded for this request.
                    if (!this.TryAddControllerProperties(ev, out action, out controller, out routeTemplate)) return;
                    _requestContext.Current.Activity.SupplementalData.GetOrAdd(FindingProperties.WebApiAction, _ => action);
                    _requestContext.Current.Activity.SupplementalData.GetOrAdd(FindingProperties.WebApiController, _ => controller);
                    _requestContext.Current.Activity.SupplementalData.GetOrAdd(FindingProperties.WebApiRoute, _ => routeTemplate);

                    // The three properties above are stored even when coverage is off; only the
                    // signature depends on it.
                    if (!RouteCoverageUtils.IsEnabled(_config)) return;
                    var parameters = _webApiQueryData.GetParameters(ev);
                    // If the getter returns "OrdersController", "Get" and parameters "System.Int32
                    // id", the signature is "OrdersController.Get(System.Int32 id)".
                    var signature = controller + "." + action + $"({parameters})";

                    _requestContext.Current.Activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, _ => signature);

                    Logging.LogVerbose(() =>
                        $"{nameof(WebApiInvokeCallbackAction)}.WebApiControllerInvokeAction - coverage observed {signature}");
                }
                catch (Exception e)
                {
                    Logging.LogError($"{nameof(WebApiInvokeCallbackAction)}.WebApiControllerInvokeAction: Error getting Web API properties. Error:{e}.");
                }
            }
        }

        /// <summary>
        /// Tries to read WebApi properties via running code, inspecting
        /// properties on objects known to the framework.
        /// </summary>
        private bool TryAddControllerProperties(object controller, out string action, out string controllerName, out string routeTemplate)
        {
            // The out values are cleared first so they are defined when false is returned.
            action = null;
            controllerName = null;
            routeTemplate = null;

            // A failed Initialize leaves the field null, so the next invocation tries again with
            // its own controller.
            if (_webApiQueryData == null)
            {
                var instance = new WebApiControllerPropertyGetter();
                if (instance.Initialize(controller) == false)
                {
                    return false;
                }
                _webApiQueryData = instance;
            }

            // The platform is set only after a working getter exists, so a failed initialization
            // does not tag the request.
            TraceHelper.SetPlatform("ASP.NET Web Api", _requestContext);

            action = _webApiQueryData.GetActionName(controller);
            controllerName = _webApiQueryData.GetControllerTypeName(controller);
            routeTemplate = _webApiQueryData.GetRouteTemplate(controller);
            return true;
        }
    }
}
