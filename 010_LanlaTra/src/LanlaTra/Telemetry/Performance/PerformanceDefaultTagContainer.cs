/*
 * Builds and caches a dictionary of default telemetry tags that describe the OS, the runtime, the
 * build and two feature switches. GetDefaultTags fills the cache on its first call from the
 * injected getters and the configuration. OS entries are added only when their getter returns
 * non-null, and the .NET Core version is added only when it is non-null. The constructor
 * subscribes OnConfigChanged to configuration changes. Once the cache exists, that handler swaps
 * in an updated copy whenever the assess or protect enable settings change. Dispose removes the
 * subscription.
 */
using DalteNo.Configurations;
using DalteNo.Telemetry.Data.Getters;
using DalteNo.Utilities;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    public class PerformanceDefaultTagContainer : IDisposable, IPerformanceDefaultTagContainer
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
        /// Stays null until GetDefaultTags first runs. After that it is only ever replaced with a
        /// new dictionary and never edited in place, so a dictionary already returned to a caller
        /// keeps its contents.
        /// </summary>
        private Dictionary<string, string> _tagsCache;

        /// <summary>
        /// Only stores the dependencies; no getter is called until GetDefaultTags. The event
        /// subscription made here keeps this instance referenced by the configuration until
        /// Dispose.
        /// </summary>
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

            // subscribe to configuration changes
            config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Every call after the first returns the same reference until a configuration change swaps
        /// in a new dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetDefaultTags()
        {
            if (_tagsCache == null)
            {
                // Booleans and enums are turned into text with ToString, so a public build gives
                // "True". The initializer uses Add, so a repeated key here would throw
                // ArgumentException.
                var tagsCache = new Dictionary<string, string>
                {
                    { "tagsVersion", "v1" },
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
                    { "osArchitecture", _runtimeUtil.OsArchitectureString },
                };

                // osName and osVersion are added together or not at all; when the getter returns
                // null the keys are absent rather than empty.
                var osVer = _osInformationGetter.GetOsVersion();
                if (osVer != null)
                {
                    tagsCache.Add("osName", osVer.Name);
                    tagsCache.Add("osVersion", osVer.Version);
                }

                var buildVersion = _osBuildVersionGetter.GetBuildVersion();
                if (buildVersion != null)
                {
                    tagsCache.Add("osBuildVersion", buildVersion);
                }

                var installationType = _installationTypeGetter.GetInstallationType();
                if (installationType != null)
                {
                    tagsCache.Add("osInstallationType", installationType);
                }

                var productType = _productTypeGetter.GetProductType();
                if (productType != null)
                {
                    tagsCache.Add("osProductType", productType);
                }

                // On .NET Framework exactly one version tag is always written, holding either the
                // installed version or "Unknown". Its key is dotNetFwkHighestVersion inside the
                // agent service and dotNetFwkRuntimeVersion otherwise.
                if (_runtimeUtil.NetFramework)
                {
                    var dotNetRuntimeInfoString = SafelyFetchDotNetVersionInfo();
                    if (_runtimeUtil.InsideAgentService)
                        tagsCache["dotNetFwkHighestVersion"] = dotNetRuntimeInfoString;
                    else
                        tagsCache["dotNetFwkRuntimeVersion"] = dotNetRuntimeInfoString;
                }
                else
                {
                    var dotNetCoreRuntimeVersion = _runtimeUtil.NetCoreVersion;
                    if (dotNetCoreRuntimeVersion != null)
                    {
                        tagsCache["dotNetCoreRuntimeVersion"] = dotNetCoreRuntimeVersion;
                    }
                }

                // The cache is checked again before storing, so if it was set while this
                // dictionary was being built, the earlier one is kept and this one is dropped.
                if (_tagsCache == null)
                {
                    _tagsCache = tagsCache;
                }
            }

            return _tagsCache;
        }

        /// <summary>
        /// Never throws. Any exception from the provider is logged at Debug level and reported as
        /// "Unknown", as is a null result, so building the tags is not aborted.
        /// </summary>
        private string SafelyFetchDotNetVersionInfo()
        {
            try
            {
                var installedVer = _netFrameworkVersionProvider.GetInstalledVersion();
                if (installedVer != null)
                {
                    return installedVer.ToString();
                }
                else
                {
                    return "Unknown";
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"A handled exception occurred when fetching the runtime version. {ex}");
                return "Unknown";
            }
        }

        /// <summary>
        /// Does nothing before the first build, because that build reads the current configuration
        /// values anyway.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (_tagsCache == null)
            {
                return;
            }

            // does our configuration affect our tags dictionary?
            if (!e.ChangedContainsAny("assess.enable", "protect.enable"))
            {
                return;
            }

            // create a copy of the current tags, update it and replace the reference
            // in order to avoid changing the underlying memory of the current existing dictionary
            var tagsCacheCopy = new Dictionary<string, string>(_tagsCache);

            // Each flag is re-read only when its own key changed. For example, if only
            // assess.enable changed, featureProtectEnabled is carried over unchanged from the
            // copy.
            if (e.ChangedContainsAny("assess.enable"))
            {
                tagsCacheCopy["featureAssessEnabled"] =
                    _config.GetBoolValue("assess.enable").ToString();
            }
            if (e.ChangedContainsAny("protect.enable"))
            {
                tagsCacheCopy["featureProtectEnabled"] =
                    _config.GetBoolValue("protect.enable").ToString();
            }

            // A single reference assignment publishes the new dictionary; callers holding the old
            // one still see the old values.
            _tagsCache = tagsCacheCopy;
        }

        /// <summary>
        /// The cache survives disposal, so GetDefaultTags keeps working, but it no longer follows
        /// configuration changes.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }

    /// <summary>
    /// Gives consumers read-only access to the tag names and their text values; disposing the
    /// container ends its configuration subscription.
    /// </summary>
    public interface IPerformanceDefaultTagContainer : IDisposable
    {
        IReadOnlyDictionary<string, string> GetDefaultTags();
    }
}
