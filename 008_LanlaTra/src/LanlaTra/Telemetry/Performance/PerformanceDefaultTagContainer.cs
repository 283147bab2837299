using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Telemetry.Data.Getters;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Telemetry.Performance
{
    public interface IPerformanceDefaultTagContainer : IDisposable
    {
        IReadOnlyDictionary<string, string> GetDefaultTags();
    }

    public class PerformanceDefaultTagContainer : IPerformanceDefaultTagContainer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PerformanceDefaultTagContainer));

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

        private Dictionary<string, string> _tagsCache;

        public PerformanceDefaultTagContainer(IConfiguration config,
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

            config.ConfigChanged += OnConfigChanged;
        }

        public IReadOnlyDictionary<string, string> GetDefaultTags()
        {
            if (_tagsCache != null)
            {
                return _tagsCache;
            }

            var currentTags = new Dictionary<string, string>
                              {
                                  { "tagsVersion", "v1" }, // used to version the tags so we can migrate to better ones in the future.
                                  { "isPublicBuild", _isPublicBuildGetter.IsPublicBuild().ToString() },
                                  { "isDockerContainer", _isDockerContainerGetter.IsDockerContainer().ToString() },
                                  { "osKernelVersion", _kernelVersionGetter.GetKernelVersion() },
                                  { "osPlatform", _osPlatformGetter.GetOsPlatform().ToString() },
                                  { "dotNetRuntimeType", _runtimeUtil.NetFramework ? "Framework" : "Core" },
                                  { "telrarioVersion", VersionUtil.CurrentVersion.ToString() },
                                  { "featureAssessEnabled", _config.GetBoolValue("assess.enable").ToString() },
                                  { "featureProtectEnabled", _config.GetBoolValue("protect.enable").ToString() },
                                  { "teamServerEnvironment", _teamServerEnvironmentGetter.GetTeamServerEnvironment().ToString() },
                                  { "processArchitecture", _runtimeUtil.ProcessArchitectureString },
                                  { "osArchitecture", _runtimeUtil.OsArchitectureString }
                              };

            OsInformationGetterResult osInformation = _osInformationGetter.GetOsVersion();

            if (osInformation != null)
            {
                currentTags.Add("osName", osInformation.Name);
                currentTags.Add("osVersion", osInformation.Version);
            }


            var buildVersion = _osBuildVersionGetter.GetBuildVersion();

            if (buildVersion != null)
            {
                currentTags.Add("osBuildVersion", buildVersion);
            }

            var installationType = _installationTypeGetter.GetInstallationType();

            if (installationType != null)
            {
                currentTags.Add("osInstallationType", installationType);
            }

            var productType = _productTypeGetter.GetProductType();

            if (productType != null)
            {
                currentTags.Add("osProductType", productType);
            }

            if (_runtimeUtil.NetFramework)
            {
                string runtimeVersion = SafelyFetchDotNetVersionInfo();
                if (_runtimeUtil.InsideAgentService)
                {
                    currentTags["dotNetFwkHighestVersion"] = runtimeVersion;
                }
                else
                {
                    currentTags["dotNetFwkRuntimeVersion"] = runtimeVersion;
                }
            }
            else
            {
                string runtimeVersion = _runtimeUtil.NetCoreVersion;

                if (runtimeVersion != null)
                {
                    currentTags["dotNetCoreRuntimeVersion"] = runtimeVersion;
                }
            }


            if (_tagsCache == null)
            {
                _tagsCache = currentTags;
            }

            return _tagsCache;
        }

        private string SafelyFetchDotNetVersionInfo()
        {
            try
            {
                var minMajorVersion = _netFrameworkVersionProvider.GetInstalledVersion();
                if (minMajorVersion != null)
                {
                    return minMajorVersion.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Debug($"A handled exception occurred when fetching the runtime version. {e}");
            }

            return "Unknown";
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (_tagsCache == null)
            {
                return;
            }

            if (!e.ChangedContainsAny("assess.enable", "protect.enable"))
            {
                return;
            }

            Dictionary<string, string> newTagsCache = new Dictionary<string, string>(_tagsCache);

            if (e.ChangedContainsAny("assess.enable"))
            {
                newTagsCache["featureAssessEnabled"] = _config.GetBoolValue("assess.enable").ToString();
            }

            if (e.ChangedContainsAny("protect.enable"))
            {
                newTagsCache["featureProtectEnabled"] = _config.GetBoolValue("protect.enable").ToString();
            }

            _tagsCache = newTagsCache; // atomically replace cache.
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
