/*
 * Builds and caches a string-to-string map of telemetry tags that describe the runtime, selected
 * configuration flags, the process host and the operating system. GetDefaultTags collects every
 * value from the injected getters, runtime utility and configuration on its first call, then
 * returns the stored dictionary on later calls. The constructor subscribes to configuration
 * changes. Once the cache exists, a change to the assess or protect enable settings swaps in a
 * copy with those two tags refreshed; the dictionary already handed out is not modified. Dispose
 * removes the subscription.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Telemetry.Data.Getters;
using DalteNo.Utilities;
using LanlaTra.Telemetry.Data.Getters;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace LanlaTra.Telemetry.Performance
{
    /// <inheritdoc />
    public class PerformanceTagContainer : IPerformanceTagContainer, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(PerformanceTagContainer));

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
        private readonly ProcessHostGetter _processHostGetter;
        
        /// <summary>
        /// Stays null until the first GetDefaultTags call, and AreTagsCached reports exactly this.
        /// OnConfigChanged replaces the whole dictionary rather than editing it, so callers that
        /// hold an earlier reference keep the older flag values.
        /// </summary>
        private Dictionary<string, string> _tagsCache;

        /// <inheritdoc />
        public bool AreTagsCached => _tagsCache != null;

        /// <summary>
        ///   Constructor used for DI.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="installationTypeGetter"></param>
        /// <param name="isDockerContainerGetter"></param>
        /// <param name="kernelVersionGetter"></param>
        /// <param name="osBuildVersionGetter"></param>
        /// <param name="osInformationGetter"></param>
        /// <param name="osPlatformGetter"></param>
        /// <param name="productTypeGetter"></param>
        /// <param name="isPublicBuildGetter"></param>
        /// <param name="runtimeUtil"></param>
        /// <param name="netFrameworkVersionProvider"></param>
        /// <param name="teamServerEnvironmentGetter"></param>
        /// <param name="processHostGetter"></param>
        public PerformanceTagContainer(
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
            TeamServerEnvironmentGetter teamServerEnvironmentGetter,
            ProcessHostGetter processHostGetter
        )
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
            _processHostGetter = processHostGetter;
            
            // The handler can fire before any tags have been built; OnConfigChanged ignores events
            // while the cache is still null. Dispose undoes this subscription.
            config.ConfigChanged += OnConfigChanged;
        }

        /// <inheritdoc />
        public IReadOnlyDictionary<string, string> GetDefaultTags()
        {
            
            // Fast path: once the map is built, no getter or configuration read runs again. Later
            // values change only through OnConfigChanged.
            if (_tagsCache != null)
            {
                return _tagsCache;
            }
            // These tags are present on every build. Boolean values are rendered with ToString,
            // giving "True" or "False". The collection initializer calls Add, so a repeated key
            // here would throw.
            var tags = new Dictionary<string, string>
            {
                { "tagsVersion", "v1" },
                {"dotNetRuntimeType", _runtimeUtil.NetFramework ? "Framework" : "Core"},
                {"isPublicBuild", _isPublicBuildGetter.IsPublicBuild().ToString()},
                {"telrarioVersion", VersionUtil.CurrentVersion.ToString()},
                {"featureAssessEnabled", _config.GetBoolValue("assess.enable").ToString()},
                {"featureProtectEnabled", _config.GetBoolValue("protect.enable").ToString()},
                {"agentLibEnabled", _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib").ToString()},
                {"teamServerEnvironment", _teamServerEnvironmentGetter.GetTeamServerEnvironment().ToString()},
                {"loggingLevel", _config.GetLoggingLevelValue("agent.logger.level").ToString()},
                // application hosting
                {"hosting_w3wp", _processHostGetter.IsW3wp().ToString()},
                {"hosting_out_of_process", _processHostGetter.IsOutOfProcess().ToString()},
                {"hosting_iis_express", _processHostGetter.IsIisExpress().ToString()},
                {"hosting_owin_hosted", _processHostGetter.IsOwinHosted().ToString()},
                // more environmental information
                {"isDockerContainer", _isDockerContainerGetter.IsDockerContainer().ToString()},
                {"osKernelVersion", _kernelVersionGetter.GetKernelVersion()},
                {"osPlatform", _osPlatformGetter.GetOsPlatform().ToString()}, 
                {"osArchitecture", _runtimeUtil.OsArchitectureString},
                {"processArchitecture", _runtimeUtil.ProcessArchitectureString},
            };

            // OS information
            var osInformation = _osInformationGetter.GetOsVersion();
            // Each tag below is added only when its getter returns non-null. Consumers cannot rely
            // on osName, osVersion, osBuildVersion, osInstallationType or osProductType being
            // present. None of these keys appear in the initializer, so Add cannot collide with
            // it.
            if (osInformation != null)
            {
                tags.Add("osName", osInformation.Name);
                tags.Add("osVersion", osInformation.Version);
            }

            // OS build version
            var buildVersionResult = _osBuildVersionGetter.GetBuildVersion();
            if (buildVersionResult != null)
            {
                tags.Add("osBuildVersion", buildVersionResult);
            }

            // installation type
            var installationType = _installationTypeGetter.GetInstallationType();
            if (installationType != null)
            {
                tags.Add("osInstallationType", installationType);
            }
            
            // product type
            var productType = _productTypeGetter.GetProductType();
            if (productType != null)
            {
                tags.Add("osProductType", productType);
            }
    
            // .NET Framework
            if (_runtimeUtil.NetFramework)
            {
                // This value is never null or thrown; any failure becomes the string "Unknown".
                var frameworkVersion = SafelyFetchDotNetVersionInfo();
                // Exactly one of the two framework keys is set. Inside the agent service, the
                // value is stored as the highest installed version. Everywhere else, it is stored
                // as the version for the current process.
                if (_runtimeUtil.InsideAgentService)
                {
                    tags["dotNetFwkHighestVersion"] = frameworkVersion;
                }
                else
                {
                    tags["dotNetFwkRuntimeVersion"] = frameworkVersion;
                }
            }
            // .NET Core
            else
            {
                // On Core, the version tag is left out entirely when NetCoreVersion is null.
                var coreVersion = _runtimeUtil.NetCoreVersion;
                if (coreVersion != null)
                {
                    tags["dotNetCoreRuntimeVersion"] = coreVersion;
                }
            }

            // There is no lock here, so two concurrent first calls can each build a map. This
            // check means that a call finishing after the cache was set returns the stored
            // instance, and its own freshly built map is dropped.
            if (_tagsCache != null)
            {
                return _tagsCache;
            }

            _tagsCache = tags;

            return _tagsCache;
        }
        
        /// <summary>
        /// Returns the installed .NET Framework version as a string. A null result from the
        /// provider becomes "Unknown". Any exception is logged at debug level and also yields
        /// "Unknown", so building the tags never fails on this lookup.
        /// </summary>
        private string SafelyFetchDotNetVersionInfo()
        {
            try
            {
                return _netFrameworkVersionProvider.GetInstalledVersion()?.ToString() ?? "Unknown";
            }
            catch (Exception e)
            {
                Logger.Debug($"A handled exception occurred when fetching the runtime version. {e}");
                return "Unknown";
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (_tagsCache == null)
            {
                return;
            }

            // Only assess.enable and protect.enable are mirrored live. Tags such as
            // agentLibEnabled and loggingLevel keep the values read when the cache was first
            // built, whatever later events say.
            if (!e.ChangedContainsAny("assess.enable", "protect.enable"))
            {
                return;
            }

            // The cache is copied and then reassigned, so a caller already enumerating the old
            // dictionary never sees it change. For example, if only protect.enable flips from true
            // to false, the copy keeps featureAssessEnabled as it was and gets
            // featureProtectEnabled = "False".
            var toReplace = new Dictionary<string, string>(_tagsCache);
            
            // Each flag is refreshed only when its own key is in the change set. A change touching
            // just one key leaves the other tag untouched.
            if (e.ChangedContainsAny("assess.enable"))
            {
                toReplace["featureAssessEnabled"] = _config.GetBoolValue("assess.enable").ToString();
            }

            if (e.ChangedContainsAny("protect.enable"))
            {
                toReplace["featureProtectEnabled"] = _config.GetBoolValue("protect.enable").ToString();
            }

            _tagsCache = toReplace;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Detaches the handler registered in the constructor. After this call, configuration
            // changes no longer refresh the cached flag tags.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
