/*
 * Records which ASP.NET MVC controller and action handle the current request. Execute reads the
 * controller context and action parameters from the first two arguments of the hooked call, and
 * the action descriptor from its return value. It passes them to UpdateRequestActivity, which
 * extracts names through an MvcHelper that is created lazily and cached. The names are stored in
 * the request activity's supplemental data. A route signature is also stored when route coverage
 * is on. That switch is kept in a field and refreshed from configuration-change events.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Assess;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Sensors;
using NLog;
using System;

namespace LanlaTraNetFramework.Assess.DataFlow.Callbacks
{
    public class MvcControllerActionBindingCallbackAction : IDataFlowAction
    {
        public const string CallbackRuleName = "MvcControllerActionBinding";

        private readonly IConfiguration config;
        private readonly IRequestContext requestContext;
        private readonly IAssessContext assessContext;

        /// <summary>
        /// Set only after Initialize succeeds on a controller context. A failed initialization
        /// leaves it null, so the next call tries again.
        /// </summary>
        private MvcHelper mvcHelper;
        /// <summary>
        /// True only when both "assess.enable" and "agent.route_coverage.enable" are true. It is
        /// set in the constructor and refreshed by UpdateConfiguration.
        /// </summary>
        private bool rcEnabled;

        public MvcControllerActionBindingCallbackAction(IConfiguration config, IAgentContext agentContext)
        {
            this.config = config;
            this.requestContext = agentContext.Request;
            this.assessContext = agentContext.Assess;

            // Each instance subscribes for its whole lifetime. Nothing here unsubscribes.
            this.config.ConfigChanged += UpdateConfiguration;
            rcEnabled = config.GetBoolValue("assess.enable") && config.GetBoolValue("agent.route_coverage.enable");
        }

        public void Execute(ref DataFlowContext context)
        {
            // Skipped requests are left untouched, before any activity lookup or logging.
            if (!requestContext.ShouldRequestBeAnalyzed)
                return;

            var activity = requestContext.Current?.Activity;
            if (activity == null)
            {
                Logging.LogWarning(() => "RequestActivity was null during " + nameof(MvcControllerActionBindingCallbackAction) + ".");
                return;
            }

            // At least the controller context and the action parameters must be present. With
            // fewer arguments nothing is recorded and no warning is logged.
            if (context.ParamArray.Length < 2)
                return;

            var controllerContext = context.ParamArray[0];
            var actionParameters = context.ParamArray[1];
            var actionDescriptor = context.ReturnObject;

            if (controllerContext != null)
            {
                UpdateRequestActivity(activity, controllerContext, actionParameters, actionDescriptor);
            }
        }

        private void UpdateRequestActivity(
            RequestActivity requestActivity, object controllerContext, object actionParameters, object actionDescriptor)
        {
            using (new ScopeHelper(assessContext))
            {
                try
                {
                    // Lazily creates the helper from the first controller context seen. If
                    // Initialize returns false, the method returns before the platform is set.
                    if (mvcHelper == null)
                    {
                        var localMvcHelper = new MvcHelper();

                        if (!localMvcHelper.Initialize(controllerContext))
                            return;

                        mvcHelper = localMvcHelper;
                    }

                    // The platform is recorded before the descriptor check, so it is set even when
                    // the return value is null.
                    TraceHelper.SetPlatform("ASP.NET MVC", requestContext);

                    if (actionDescriptor == null)
                        return;

                    var controllerName = mvcHelper.GetControllerName(controllerContext);
                    var actionName = mvcHelper.GetActionName(controllerContext);
                    var actionSignature = mvcHelper.GetActionSignature(actionDescriptor);

                    // The three entries are written only when all three names are non-empty. A
                    // single missing name stores none of them.
                    if (!string.IsNullOrEmpty(controllerName)
                        && !string.IsNullOrEmpty(actionName)
                        && !string.IsNullOrEmpty(actionSignature))
                    {
                        // Because GetOrAdd is used, a key already present on this activity keeps
                        // its earlier value.
                        requestActivity.SupplementalData.GetOrAdd(FindingProperties.MvcAction, p => actionSignature);
                        requestActivity.SupplementalData.GetOrAdd(FindingProperties.MvcController, p => controllerName);
                        requestActivity.SupplementalData.GetOrAdd(FindingProperties.MvcRoute, p => actionName);
                    }

                    // if rc is enabled and we got all the other properties, update the route observed property on the Request Activity
                    if (rcEnabled &&
                        controllerContext != null &&
                        actionParameters != null &&
                        !string.IsNullOrEmpty(actionSignature))
                    {
                        // Example: controllerName "Home", actionSignature "Index" and parameters
                        // "System.Int32" give "Home.Index(System.Int32)". This block does not
                        // check controllerName, so an empty name yields ".Index(...)".
                        var parameters = mvcHelper.GetParameters(actionDescriptor);

                        var actionMethod = controllerName + "." + actionSignature + "(" + parameters + ")";

                        requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, p => actionMethod);

                        Logging.LogVerbose(() => $"{nameof(MvcControllerActionBindingCallbackAction)}.MvcControllerInvokeAction - " +
                                                 $"coverage observed {actionMethod}");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure from the helper calls is logged and not rethrown, so Execute
                    // returns normally to the hooked code.
                    Logging.LogError(() => $"{nameof(MvcControllerActionBindingCallbackAction)}." +
                                           "MvcControllerInvokeAction - " +
                                           $"Error getting MVC properties. Error: {ex}.");

                    return;
                }
            }
        }

        private void UpdateConfiguration(object sender, ConfigValuesChangedEventArgs e)
        {
            // Both flags are re-read when either key changes, so the field always reflects their
            // combined value.
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                rcEnabled = config.GetBoolValue("assess.enable") && config.GetBoolValue("agent.route_coverage.enable");
            }
        }
    }
}
