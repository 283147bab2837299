/*
 * Tags a request activity with WCF platform data, the service and method names, and, when route
 * coverage is on, a route signature. The constructor subscribes to configuration changes and
 * computes the route-coverage flag, which is recomputed only when one of its two settings changes.
 * SetPlatformAndRouteInformation sets the platform first, then unwraps the service type and uses
 * that type for both the supplemental data and the route signature. Dispose removes the
 * configuration subscription.
 */
#nullable enable
using System;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Extensions;
using DalteNo.Logs;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Utilities;

namespace LanlaTra.AspNet.Platform.WCF
{
    /// <summary>
    /// Collects platform, service and route information for WCF service requests.
    /// </summary>
    public class WcfDataCollector : IWcfDataCollector, IDisposable
    {
        public WcfDataCollector(IConfiguration config, IRouteSignatureBuilder routeSignatureBuilder)
        {
            _config = config;
            _routeSignatureBuilder = routeSignatureBuilder;
            // Subscribing before Configure means a setting change made after this point still
            // updates the flag.
            _config.ConfigChanged += OnConfigChanged;
            Configure();
        }

        private void Configure()
        {
            // Both settings must be true, so RouteCoverageEnable true with AssessEnable false
            // leaves route coverage off.
            _routeCoverageEnabled = _config.GetBoolValue(ServerSettingsConstants.RouteCoverageEnable)
                && _config.GetBoolValue(ServerSettingsConstants.AssessEnable);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny(ServerSettingsConstants.AssessEnable, ServerSettingsConstants.RouteCoverageEnable))
            {
                Configure();
            }
        }

        public void SetPlatformAndRouteInformation(Model.Http.RequestActivity activity, Type instanceType, MethodInfo methodInfo)
        {
            SetPlatform(activity, "WCF Service");
            // The unwrapped type feeds both the service name and the signature, and a null type
            // stays null.
            Type newInstanceType = WcfReflectionHelper.GetTypeWithoutUnityWrapper(instanceType);
            SetSupplementalData(activity, newInstanceType, methodInfo);
            SetRouteInformation(activity, newInstanceType, methodInfo);
        }

        private void SetPlatform(Model.Http.RequestActivity activity, string platform)
        {
            // GetOrAdd keeps any value already stored under the key, so a repeated call does not
            // overwrite the platform.
            activity.SupplementalData.GetOrAdd(FindingProperties.Platform, _ => platform);
            activity.Framework = AppFrameworkMapper.MapFrameworkNameToType(platform);
            activity.AddTechnology(platform);
        }

        private static void SetSupplementalData(Model.Http.RequestActivity activity, Type instanceType, MethodInfo methodInfo)
        {
            activity.SupplementalData.GetOrAdd(FindingProperties.WcfMethod, _ => methodInfo.Name);
            // With a null type, the method name is still recorded but no service name is added.
            if (instanceType != null)
            {
                activity.SupplementalData.GetOrAdd(FindingProperties.WcfService, _ => instanceType.ToString());
            }
        }

        private void SetRouteInformation(Model.Http.RequestActivity activity, Type instanceType, MethodInfo methodInfo)
        {
            // No signature is built while route coverage is off or no service type is known.
            if (!_routeCoverageEnabled || instanceType == null)
            {
                return;
            }

            var routeSignature = _routeSignatureBuilder.CreateSignature(instanceType, methodInfo);
            activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, _ => routeSignature);

            Logger.Debug($"Observed operation method '{routeSignature}' on service {activity.Url}");
        }

        /// <inheritdoc/>
        public void Dispose() => _config.ConfigChanged -= OnConfigChanged;

        /// <summary>
        /// Set by Configure at construction and on relevant configuration changes, and read by
        /// SetRouteInformation.
        /// </summary>
        private bool _routeCoverageEnabled = false;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("WcfDataCollector");
        private readonly IConfiguration _config;
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
    }
}
