/*
 * Builds a dictionary of environment tags (OS, runtime, build and feature-flag values) from
 * injected getters and configuration, caches it on the first request, and keeps the two feature
 * tags current by swapping in an updated copy when the configuration raises its change event.
 * GetDefaultTags fills the cache once, OnConfigChanged acts only after that first fill, and
 * Dispose detaches the handler the constructor subscribed. Optional OS values are added only when
 * their getter returns non-null, so the set of keys differs between machines.
 */
using System;
using System.Collections.Generic;
using NLog;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Telemetry.Data.Getters;
using DalteNo.Utilities;

namespace LanlaTra.Telemetry.Performance
{
    public class PerformanceDefaultTagContainer : IPerformanceDefaultTagContainer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PerformanceDefaultTagContainer");

        private readonly IConfiguration _config;
        private readonly InstallationTypeGetter _installationTypeGetter;
        private readonly IsDockerContainerGetter _isDockerContainerGetter;
        private readonly KernelVersionGetter _kernelVersionGetter;
        private readonly OsBuildVersionGetter _osBuildVersionGetter;
        private readonly OsInformationGetter _osInformationGetter;
        private readonly OsPlatformGetter _osPlatformGetter;
        private readonly ProductTypeGetter _productTypeGetter;
        private readonly IsPublicTelemetryBuild _isPublicBuildGetter;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly INetFrameworkVersionProvider _netFrameworkVersionProvider;
        private readonly TeamServerEnvironmentGetter _teamServerEnvironmentGetter;

        /// <summary>
        /// Null until the first GetDefaultTags call; afterwards it is only replaced with a new
        /// dictionary and never changed in place, so a dictionary already returned to a caller
        /// keeps its values.
        /// </summary>
        private Dictionary<string, string> _tagsCache;

        public PerformanceDefaultTagContainer(
            IConfiguration config,
            InstallationTypeGetter installationTypeGetter,
            IsDockerContainerGetter isDockerContainerGetter,
            KernelVersionGetter kernelVersionGetter,
            OsBuildVersionGetter osBuildVersionGetter,
            OsInformationGetter osInformationGetter,
            OsPlatformGetter osPlatformGetter,
            ProductTypeGetter productTypeGetter,
            IsPublicTelemetryBuild isPublicBuildGetter,
            IRuntimeUtil runtimeUtil,
            INetFrameworkVersionProvider netFrameworkVersionProvider,
            TeamServerEnvironmentGetter teamServerEnvironmentGetter)
        {
            _config = config;
            _installationTypeGetter = installationTypeGetter;
            _isDockerContainerGetter = isDockerContainerGetter;
            _kernelVersionGetter = kernelVersionGetter;
            _osBuildVersionGetter = osBuildVersionGetter;
            _osInformationGetter = osInformationGetter;
            _osPlatformGetter = osPlatformGetter;
            _productTypeGetter = productTypeGetter;
            _isPublicBuildGetter = isPublicBuildGetter;
            _runtimeUtil = runtimeUtil;
            _netFrameworkVersionProvider = netFrameworkVersionProvider;
            _teamServerEnvironmentGetter = teamServerEnvironmentGetter;

            // From here the configuration object holds a reference to this instance through the
            // event until Dispose removes the handler.
            _config.ConfigChanged += OnConfigChanged;
        }
        
        public IReadOnlyDictionary<string, string> GetDefaultTags()
        {
            // tags are generally static, except if the config changes to modify feature* tags Therefore there is no need to recheck/env-recfetch 
            if (_tagsCache != null)
            {
                // The same instance is returned on every call until a change to assess.enable or
                // protect.enable replaces it.
                return _tagsCache;
            }

            // These keys are always present; boolean values pass through ToString, so they appear
            // as "True" or "False".
            var result = new Dictionary<string, string>
            {
                {"tagsVersion", "v1"},
                {"isPublicBuild", _isPublicBuildGetter.IsPublicBuild().ToString()},
                {"isDockerContainer", _isDockerContainerGetter.IsDockerContainer().ToString()},
                {"osKernelVersion", _kernelVersionGetter.GetKernelVersion()},
                {"osPlatform", _osPlatformGetter.GetOsPlatform().ToString()},
                {"dotNetRuntimeType", _runtimeUtil.NetFramework ? "Framework" : "Core"}, // .NET Framework or .NET Core
                {"telrarioVersion", VersionUtil.CurrentVersion.ToString()},
                {"featureAssessEnabled", _config.GetBoolValue("assess.enable").ToString()},
                {"featureProtectEnabled", _config.GetBoolValue("protect.enable").ToString()},
                {"teamServerEnvironment", _teamServerEnvironmentGetter.GetTeamServerEnvironment().ToString()},
                {"processArchitecture", _runtimeUtil.ProcessArchitectureString},
                {"osArchitecture", _runtimeUtil.OsArchitectureString},
            };

            // Name and version come from one object, so when it is null both keys are absent
            // rather than present with empty values.
            var osInformation = _osInformationGetter.GetOsVersion();

            if (osInformation != null)
            {
                result.Add("osName", osInformation.Name);
                result.Add("osVersion", osInformation.Version);
            }

            var osBuildVersion = _osBuildVersionGetter.GetBuildVersion();

            if (osBuildVersion != null)
            {
                result.Add("osBuildVersion", osBuildVersion);
            }

            var installationType = _installationTypeGetter.GetInstallationType();

            if (installationType != null)
            {
                result.Add("osInstallationType", installationType);
            }

            var productType = _productTypeGetter.GetProductType();

            if (productType != null)
            {
                result.Add("osProductType", productType);
            }
            
            // At most one runtime version key is written. On .NET Framework, InsideAgentService
            // picks the key and the value falls back to "Unknown". On Core, the key is added only
            // when NetCoreVersion is non-null.
            if (_runtimeUtil.NetFramework)
            {
                var dotnetVersion = SafelyFetchDotNetVersionInfo();
                if (_runtimeUtil.InsideAgentService)
                {
                    // set highest installed version when called from the agent service
                    result["dotNetFwkHighestVersion"] = dotnetVersion;
                }
                else
                {
                    // otherwise the exact runtime version
                    result["dotNetFwkRuntimeVersion"] = dotnetVersion;
                }
            }
            else
            {
                var netCoreVersionInfo = _runtimeUtil.NetCoreVersion;
                if (netCoreVersionInfo != null)
                {
                    result["dotNetCoreRuntimeVersion"] = netCoreVersionInfo;
                }
            }
            
            // If the cache was filled after the check at the top, that earlier dictionary is kept
            // and returned, and this result is discarded.
            if (_tagsCache == null)
            {
                _tagsCache = result;
            }

            return _tagsCache;
        }

        /// <summary>
        /// Any exception from the provider, or a null version, yields "Unknown" so that building
        /// the tags does not fail; the exception is logged only at debug level.
        /// </summary>
        private string SafelyFetchDotNetVersionInfo()
        {
            try
            {
                var version = _netFrameworkVersionProvider.GetInstalledVersion();
                return version?.ToString() ?? "Unknown";
            }
            catch (Exception e)
            {
                Logger.Debug($"A handled exception occurred when fetching the runtime version. {e}");
                return "Unknown";
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Before the first fill there is nothing to patch, and the first GetDefaultTags call
            // reads the current configuration values anyway.
            if (_tagsCache == null)
            {
                return;
            }
            
            // Changes to any other configuration keys leave the cached tags untouched.
            if (!e.ChangedContainsAny("assess.enable", "protect.enable"))
            {
                return;
            }

            // Copy, then swap: a reader holding the old dictionary keeps an unchanged snapshot.
            // Only the changed flag is re-read. For example, a change to assess.enable alone
            // updates featureAssessEnabled and copies featureProtectEnabled as cached.
            var updatedMap = new Dictionary<string, string>(_tagsCache);

            if (e.ChangedContainsAny("assess.enable"))
            {
                updatedMap["featureAssessEnabled"] = _config.GetBoolValue("assess.enable").ToString();
            }

            if (e.ChangedContainsAny("protect.enable"))
            {
                updatedMap["featureProtectEnabled"] = _config.GetBoolValue("protect.enable").ToString();
            }

            _tagsCache = updatedMap;
        }

        public void Dispose()
        {
            // Undoes the subscription made in the constructor; after this, configuration changes
            // no longer update the cached tags.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
