/*
 * Records, for requests the current thread marks for analysis, which MVC controller, action and
 * route handle the request, as finding properties on its request activity. Execute takes the
 * controller context and controller descriptor from the first two call arguments and the action
 * descriptor from the call's return value. MvcControllerInvokeAction reads the controller type,
 * route, action name and parameters through a reflection getter that is created once and reused.
 * It also writes a "Controller.Action(parameters)" signature when route coverage is on. That work
 * runs inside an assess scope, and exceptions are logged rather than thrown. OnConfigChanged keeps
 * the coverage flag current, and Dispose detaches it.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTraNetFramework.Product.Assess.RouteCoverage;
using NLog;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using DalteNo.Logs;

namespace LanlaTra.AspNet.Platform.MVC
{
    /// <summary>
    /// Called when binding an MVC action context to an implementing class.
    /// </summary>
    public class MvcControllerActionBindingCallbackAction : IDataflowAction, IDisposable
    {
        public const string CallbackRuleName = "MvcControllerActionBinding";
        static readonly ILogger Logger = NLogManager.CreateLogger("MvcControllerActionBindingCallbackAction");

        private readonly IConfiguration _config;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Built from the first controller context that the factory accepts and reused for every
        /// later call; while creation fails it stays null, so each call retries.
        /// </summary>
        private MvcControllerPropertyGetter _mvcGetter;
        /// <summary>
        /// True only when both assess.enable and agent.route_coverage.enable are true, and
        /// recomputed by OnConfigChanged when either changes.
        /// </summary>
        private bool _routeCoverageEnabled;

        /// <summary>
        /// Constructor
        /// </summary>
        public MvcControllerActionBindingCallbackAction(IConfiguration config, IAssessScopeHelper assessScopeHelper, IThreadDataContainer threadDataContainer)
        {
            _config = config;
            _assessScopeHelper = assessScopeHelper;
            _threadDataContainer = threadDataContainer;
            _config.ConfigChanged += OnConfigChanged;
            _routeCoverageEnabled = _config.GetBoolValue("assess.enable") && _config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// Executes the codepath
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            // Requests not marked for analysis on this thread are skipped before any reflection or
            // logging.
            if (!_threadDataContainer.ThreadData.ShouldThreadBeAnalyzed)
            {
                return;
            }
            var activity = _threadDataContainer.ThreadData.RequestActivity;

            if (activity == null)
            {
                Logger.Warn(() => "RequestActivity was null during MvcControllerActionBindingCallbackAction.");
                return;
            }

            // At least two arguments are needed, and any further ones are ignored.
            if (context.ParamArray.Length < 2)
            {
                return;
            }

            var objControllerContext = context.ParamArray[0];
            var objControllerDescriptor = context.ParamArray[1];
            // The action descriptor comes from the hooked call's return value, not its arguments,
            // and may be null.
            var objActionDescriptor = context.ReturnObject;

            MvcControllerInvokeAction(activity, objControllerContext, objControllerDescriptor, objActionDescriptor);

        }

        /// <summary>
        /// Handles the MVC controller invoke action
        /// </summary>
        private void MvcControllerInvokeAction(RequestActivity activity, object objControllerContext, object objControllerDescriptor, object objActionDescriptor)
        {
            Logger.Debug(() => $"{nameof(MvcControllerInvokeAction)} - objControllerContext: {objControllerContext}, objControllerDescriptor: {objControllerDescriptor}, objActionDescriptor: {objActionDescriptor}. Stack Trace: {Environment.StackTrace}");

            // Reflection on the controller is done inside an assess scope.
            using (var scopeHelper = _assessScopeHelper.StartScope(shouldScope: true))
            {
                // Every exception raised inside this block is logged by the catch below and not
                // passed to the caller of Execute, and the scope is still disposed.
                try
                {
                    if (_mvcGetter == null)
                    {
                        // On failure nothing is cached and the platform is not set, so the next
                        // call tries again with a new factory.
                        if (!new MvcControllerPropertyGetterFactory().TryCreate(objControllerContext, out var getter))
                        {
                            Logger.Debug(() => $"{nameof(MvcControllerInvokeAction)} - mvcGetter Init failed");
                            return;
                        }
                        Logger.Debug(() => $"{nameof(MvcControllerInvokeAction)} - mvcGetter Init success");
                        _mvcGetter = getter;
                    }

                    // The platform is set once a getter exists, even when the action descriptor
                    // then turns out to be null.
                    _threadDataContainer.ThreadData.RequestActivity.SetPlatform("ASP.NET MVC");

                    if (objActionDescriptor == null)
                    {
                        return;
                    }

                    var controllerType = _mvcGetter.GetControllerType(objControllerContext);
                    var foundRoute = _mvcGetter.GetRoute(objControllerContext);
                    var actionName = _mvcGetter.GetActionName(objActionDescriptor);

                    // All three values must be non-empty; for example, an empty route logs a
                    // warning and none of the three properties is stored.
                    if (!string.IsNullOrEmpty(controllerType) && !string.IsNullOrEmpty(foundRoute) && !string.IsNullOrEmpty(actionName))
                    {
                        Logger.Debug(() => $"MvcControllerInvokeAction - mvc-controller: {controllerType}, mvc-action: {actionName}, mvc-route: {foundRoute}");
                        AspNetPlatform.GetOrAdd(activity, FindingProperties.MvcAction, actionName);
                        AspNetPlatform.GetOrAdd(activity, FindingProperties.MvcController, controllerType);
                        AspNetPlatform.GetOrAdd(activity, FindingProperties.MvcRoute, foundRoute);
                    }
                    else
                    {
                        Logger.Warn(() => $"MvcControllerInvokeAction - Unable to find all properties required for a valid route - mvc-controller: {controllerType}, mvc-action: {actionName}, mvc-route: {foundRoute}");
                    }

                    // Route coverage does not require the route or controller type: with a null
                    // controller type, action "Index" and parameters "p", the signature becomes
                    // ".Index(p)".
                    if (_routeCoverageEnabled && objControllerContext != null && objControllerDescriptor != null && !string.IsNullOrEmpty(actionName))
                    {
                        var parameters = _mvcGetter.GetParameters(objActionDescriptor);
                        // For example, controller type "Shop.Home", action "Index" and parameters
                        // "p" give "Shop.Home.Index(p)".
                        var routeSignature = controllerType + "." + actionName + "(" + parameters + ")";
                        AspNetPlatform.GetOrAdd(activity, FindingProperties.ObservedRouteSignature, routeSignature);
                        Logger.Trace(() => "MvcControllerInvokeAction - coverage observed " + routeSignature);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, () => $"MvcControllerInvokeAction - Error getting MVC properties.");
                }
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                // Both keys are re-read together so the flag stays false whenever assess is
                // disabled.
                _routeCoverageEnabled = _config.GetBoolValue("assess.enable") && _config.GetBoolValue("agent.route_coverage.enable");
            }
        }

        public void Dispose()
        {
            // Detaches the handler attached in the constructor, so configuration changes no longer
            // reach this instance.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
