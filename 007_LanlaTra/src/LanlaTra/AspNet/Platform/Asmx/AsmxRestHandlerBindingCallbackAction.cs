/*
 * Records which ASMX service class and method handle the current request, as supplemental data on
 * its request activity. When assess is enabled, Execute marks the request's platform as an ASMX
 * web service and takes the second call argument as the method descriptor. It reads the
 * descriptor's non-public MethodInfo property by reflection, and that PropertyInfo is looked up
 * once and cached. PopulateAsmxProperties stores the declaring type's full name and the method
 * name, plus a route signature when route coverage is on. The two flags come from configuration,
 * are refreshed by ConfigChanged, and Dispose detaches that handler.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using NLog;
using System.Reflection;
using LanlaTra.Product.Assess.Findings;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Platform.Asmx
{
    /// <summary>
    /// Called when invoking a method on the ASMX web service
    /// </summary>
    public class AsmxRestHandlerBindingCallbackAction : IDataFlowAction, IDisposable
    {
        public const string CallbackRuleName = "AsmxRestHandlerBinding";
        static readonly ILogger Logger = NLogManager.CreateLogger("AsmxRestHandlerBindingCallbackAction");

        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        private readonly IRequestContext _requestContext;
        private readonly IConfiguration _config;
        /// <summary>
        /// Cached copy of configuration that can only be true while assess is enabled, because it
        /// is always computed as assess.enable AND agent.route_coverage.enable.
        /// </summary>
        private bool _routeCoverageEnabled;
        private bool _assessEnable;
        /// <summary>
        /// Stays null until a call passes an argument whose full type name matches, so calls with
        /// other types retry the lookup next time and record nothing meanwhile.
        /// </summary>
        private PropertyInfo _methodDataMethodInfo; // Reflection info for the MethodInfo field on the WebServiceMethodData object

        /// <summary>
        /// Consructor
        /// </summary>
        public AsmxRestHandlerBindingCallbackAction(IRequestContext requestContext, IConfiguration config, IRouteSignatureBuilder routeSignatureBuilder)
        {
            _config = config;
            // The configuration holds a reference to this instance through the handler until
            // Dispose removes it.
            _config.ConfigChanged += ConfigChanged;
            _assessEnable = _config.GetBoolValue("assess.enable");
            // For example, assess.enable false with agent.route_coverage.enable true gives false
            // here.
            _routeCoverageEnabled = _assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
            _routeSignatureBuilder = routeSignatureBuilder;
            _requestContext = requestContext;
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only changes to these two keys recompute the flags, and both are recomputed together
            // so the route-coverage flag keeps its dependency on assess.
            if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                _assessEnable = _config.GetBoolValue("assess.enable");
                _routeCoverageEnabled = _assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
            }
        }

        /// <summary>
        /// Executes the codepath
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            if (!_assessEnable)
            {
                return;
            }

            // Runs before the argument checks, so the platform is tagged even when the arguments
            // turn out unusable; when there is no current request it is skipped.
            _requestContext.Current?.Activity.SetPlatform("ASMX Web Service");

            // Exactly two arguments are required, and the descriptor is the second.
            if (context.ParamArray.Length != 2)
            {
                return;
            }
            var webServiceMethodData = context.ParamArray[1];
            if (webServiceMethodData == null)
            {
                return;
            }

            // Get type info and the hidden MethodInfo property
            if (_methodDataMethodInfo == null)
            {
                var type = webServiceMethodData.GetType();
                // A non-matching type leaves the cache null, and PopulateAsmxProperties then finds
                // no MethodInfo and records nothing.
                if (type.FullName == "System.Web.Script.Services.WebServiceMethodData")
                {
                    _methodDataMethodInfo = type.GetProperty("MethodInfo", BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }

            // The activity may be null here; the helper checks it first.
            PopulateAsmxProperties(webServiceMethodData, _requestContext.Current?.Activity);

        }

        public void Dispose()
        {
            _config.ConfigChanged -= ConfigChanged;
        }

        /// <summary>
        /// Reflects on a WebServiceMethodData object to pull out the class/method that was called and populates those properties on
        /// the RequestActivity object so they can show up on a finding.
        /// </summary>
        private void PopulateAsmxProperties(object webServiceMethodData, RequestActivity requestActivity)
        {
            if (requestActivity == null)
            {
                return;
            }

            // If the property was never found, or its value is not a MethodInfo, this yields null
            // and the method returns without recording anything.
            var methodInfo = _methodDataMethodInfo?.GetValue(webServiceMethodData) as MethodInfo;
            if (methodInfo == null)
            {
                return;
            }
            // Reflection gives a null DeclaringType for methods declared at module level, which
            // have no class to report.
            if (methodInfo.DeclaringType == null)
            {
                Logger.Warn($"DeclaringType is null for {methodInfo.Name}");
                return;
            }

            var asmxClass = methodInfo.DeclaringType.FullName;
            var asmxMethodName = methodInfo.Name;
            // For example, a method Add on class Ns.Calc stores "Ns.Calc" as the service and "Add"
            // as the method.
            requestActivity.SupplementalData.GetOrAdd(FindingProperties.AsmxService, k => asmxClass);
            requestActivity.SupplementalData.GetOrAdd(FindingProperties.AsmxMethod, k => asmxMethodName);

            if (_routeCoverageEnabled)
            {
                var routeSignature = _routeSignatureBuilder.CreateSignature(methodInfo.DeclaringType, methodInfo);
                requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => routeSignature);
                Logger.Debug(() => "Coverage - Observed ASMX REST operation method '" + routeSignature + "' on service " + requestActivity.Url);
            }
        }
    }
}
