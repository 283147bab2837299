/*
 * Records which MVC controller, action and route served the current request. It reads the
 * intercepted call's first two arguments and its return value. Execute drops requests that are not
 * being analyzed, a missing request activity, fewer than two arguments and a null controller;
 * Parse then does the work inside a scope. The reflection helper is built lazily from the first
 * controller that initializes it and is reused by later calls on this instance. Values go into the
 * activity's SupplementalData through GetOrAdd, so the first value stored for a key in a request
 * is kept.
 */
using System;

using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Policy;
using LanlaTra;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Callbacks
{
    public class MvcControllerActionBindingCallbackAction : IDataFlowAction
    {
        public const string CallbackRuleName = "MvcControllerActionBinding";

        private readonly CallbackMethodRule callbackRule;

        private readonly IConfig config;

        private readonly IRequestContext requestContext;

        /// <summary>
        /// Set only after TryInitialize succeeds. While it is null, each Parse retries
        /// initialization with the current controller.
        /// </summary>
        private MvcControllerPropertyGetter mvcReflectionCache;

        private readonly IAssessContext assessContext;

        public MvcControllerActionBindingCallbackAction(CallbackMethodRule callbackRule, IConfig config, IAgentContext agentContext)
        {
            this.callbackRule = callbackRule;
            this.config = config;
            this.requestContext = agentContext.Request;
            this.assessContext = agentContext.Assess;
        }

        public void Execute(ref DataFlowContext context)
        {
            if (!this.requestContext.ShouldRequestBeAnalyzed)
            {
                return;
            }

            var current = this.requestContext.Current;
            var requestActivity = current?.Activity;
            if (requestActivity is null)
            {
                Logging.LogWarning(() => $"RequestActivity was null during {nameof(MvcControllerActionBindingCallbackAction)}.");
                return;
            }

            // ParamArray[0] is taken as the controller and ParamArray[1] as the action descriptor.
            // With fewer than two entries nothing is read.
            if (context.ParamArray.Length < 2)
            {
                return;
            }

            var controller = context.ParamArray[0];
            var actionDescriptor = context.ParamArray[1];
            var returnObject = context.ReturnObject;

            if (controller is null)
            {
                return;
            }

            this.Parse(controller, actionDescriptor, returnObject);
        }

        private void Parse(object controller, object actionDescriptor, object returnObject)
        {
            // Disposed when Parse exits on any path, including the early returns and the catch.
            using var scopeHelper = new ScopeHelper(this.assessContext);
            try
            {
                // The helper is built into a local first, so a failed TryInitialize leaves the
                // field null and the next call tries again.
                if (this.mvcReflectionCache is null)
                {
                    var mvcReflectionCache = new MvcControllerPropertyGetter();
                    if (!mvcReflectionCache.TryInitialize(controller))
                    {
                        return;
                    }

                    this.mvcReflectionCache = mvcReflectionCache;
                }

                // only need to report the action name, if found, even if we do not get route coverage information
                const string platformKey = "ASP.NET MVC";
                var reqctx = this.requestContext;
                // The platform is set as soon as the helper is ready and before the return-object
                // check. A request is therefore tagged even when no action name can be read.
                TraceHelper.SetPlatform(platformKey, reqctx);
                var req = requestContext.Current.Activity;

                if (returnObject is null)
                {
                    return;
                }

                string controllerName = this.mvcReflectionCache.GetControllerTypeName(controller);
                string routeName = this.mvcReflectionCache.GetRouteKey(controller);
                string actionName = this.mvcReflectionCache.GetActionName(returnObject);

                // All three names must be non-empty. If any one is missing, none of the three
                // entries is written.
                if (!string.IsNullOrEmpty(controllerName) && !string.IsNullOrEmpty(routeName) && !string.IsNullOrEmpty(actionName))
                {
                    req.SupplementalData.GetOrAdd(FindingProperties.MvcAction, _ => actionName);
                    req.SupplementalData.GetOrAdd(FindingProperties.MvcController, _ => controllerName);
                    req.SupplementalData.GetOrAdd(FindingProperties.MvcRoute, _ => routeName);
                }

                // Route coverage needs only a non-empty action name, so controllerName may be
                // empty here. For example, controller "Home", action "Index" and parameters "x"
                // give the signature "Home.Index(x)".
                if (RouteCoverageUtils.IsEnabled(this.config) && controller is not null && actionDescriptor is not null && !string.IsNullOrEmpty(actionName))
                {
                    string parameters = this.mvcReflectionCache.GetParameters(returnObject);
                    var route = $"{controllerName}.{actionName}({parameters})";

                    req.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, _ => route);
                    Logging.LogVerbose(() => $"{nameof(MvcControllerActionBindingCallbackAction)}.MvcControllerInvokeAction - coverage observed {route}");
                }
            }
            catch (Exception error)
            {
                Logging.LogError(() => $"{nameof(MvcControllerActionBindingCallbackAction)}.MvcControllerInvokeAction - Error getting MVC properties. Error: {error}.");
            }
        }
    }
}
