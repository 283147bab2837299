/*
 * Tags each WCF request activity with the WCF platform name, the invoked operation's method name
 * and the service type name. When both the route-coverage and assess settings are on, it also adds
 * a route signature from the injected builder. The instance type is first unwrapped through
 * WcfReflectionHelper, so both the service name and the signature describe the unwrapped type. The
 * enabled flag is computed at construction and recomputed whenever a config change touches either
 * key. Dispose removes that subscription.
 */
using LanlaTra.Sensors.Model;
using System;
using System.Reflection;

using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF
{
    public class WcfDataCollector : IWcfDataCollector, IDisposable
    {
        private const string WcfPlatformName = "WCF Service";
        private const string AssessEnableKey = "assess.enable";
        private const string RouteCoverageEnableKey = "agent.route_coverage.enable";

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WcfDataCollector));

        /// <summary>
        /// Cached result of Configure, read on each request by SetRouteInformation instead of
        /// querying configuration per call.
        /// </summary>
        private bool _routeCoverageEnabled;

        private readonly IConfiguration _config;
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;

        public WcfDataCollector(
            IConfiguration config,
            IRouteSignatureBuilder routeSignatureBuilder)
        {
            _config = config;
            _routeSignatureBuilder = routeSignatureBuilder;
            // The subscription keeps the cached flag current; until Dispose removes it, the
            // configuration's event holds a reference to this instance.
            _config.ConfigChanged += OnConfigChanged;
            Configure();
        }

        private void Configure()
        {
            // Both keys must be true; for example, route coverage true with assess false yields
            // false.
            _routeCoverageEnabled = _config.GetBoolValue(RouteCoverageEnableKey) && _config.GetBoolValue(AssessEnableKey);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to unrelated keys leave the cached flag untouched.
            if (e.ChangedContainsAny(AssessEnableKey, RouteCoverageEnableKey))
            {
                Configure();
            }
        }

        public void SetPlatformAndRouteInformation(
            RequestData request,
            RequestActivity activity,
            Type instanceType,
            MethodInfo methodInfo)
        {
            Logger.Trace(() => $"Request Platform identified as: '{WcfPlatformName}'");
            // A null instanceType stays null here, which skips the service name and the whole
            // route step below.
            Type type = WcfReflectionHelper.GetTypeWithoutUnityWrapper(instanceType);
            SetSupplementalData(activity, type, methodInfo);
            SetRouteInformation(request, activity, type, methodInfo);
            activity.SetPlatform(WcfPlatformName);
        }

        private static void SetSupplementalData(RequestActivity activity, Type instanceType, MethodInfo methodInfo)
        {
            // The method name is recorded even when the type is null or coverage is off; only the
            // service name needs a type.
            activity.AddOrUpdateSupplementalData(FindingProperties.WcfMethod, methodInfo.Name);

            if (instanceType != null)
            {
                activity.AddOrUpdateSupplementalData(FindingProperties.WcfService, instanceType.ToString());
            }
        }

        private void SetRouteInformation(
            RequestData request,
            RequestActivity activity,
            Type instanceType,
            MethodInfo methodInfo)
        {
            // Returning early keeps the supplemental data already written by SetSupplementalData.
            if (!_routeCoverageEnabled)
            {
                return;
            }

            if (instanceType == null)
            {
                return;
            }

            string routeSignature = _routeSignatureBuilder.CreateSignature(instanceType, methodInfo);
            activity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, routeSignature);
            // A null request interpolates as an empty URI rather than throwing.
            Logger.Trace($"Coverage - Observed operation method '{routeSignature}' on service {request?.Uri}");
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
