/*
 * Builds the default telemetry tags once and caches them: facts about the host OS, runtime,
 * configuration and agent, plus whatever the injected tag generators add. It also caches a machine
 * id, which is fetched from its getter on the first request. The constructor subscribes to
 * configuration changes. Once tags are cached, OnConfigChanged swaps in a copy of them with the
 * assess and protect flags refreshed. Dispose removes that subscription. The teamServerEnvironment
 * tag comes from classifying the host of the configured API URL.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Telemetry.Getters;
using DalteNo.Utilities;
using System.Collections.Generic;
using DalteNo.Telemetry.Data.Getters;

namespace DalteNo.Telemetry
{
    public class TelemetryTagContainer : ITelemetryTagContainer, IDisposable
    {
        /// <summary>
        /// Number of minutes after which the linked token sources created in GetDefaultTags and
        /// GetMachineId cancel themselves.
        /// </summary>
        private const int TelemetryTimeoutMinutes = 5;

        private readonly MachineIdGetter _machineIdGetter;

        private readonly InstallationTypeGetter _installationTypeGetter;

        private readonly IsDockerContainerGetter _isDockerContainerGetter;

        private readonly KernelVersionGetter _kernelVersionGetter;

        private readonly OsBuildVersionGetter _osBuildVersionGetter;

        private readonly OsInformationGetter _osInformationGetter;

        private readonly OsPlatformGetter _osPlatformGetter;

        private readonly ProductTypeGetter _productTypeGetter;

        private readonly IsPublicTelemetryBuild _isPublicBuildGetter;

        private readonly AgentInstallTypeGetter _agentInstallTypeGetter;

        private readonly Utilities.IRuntimeUtil _runtimeUtil;

        private readonly Utilities.INetFrameworkVersionProvider _netFrameworkVersionProvider;

        private readonly Configurations.IConfiguration _config;

        private readonly ICollection<ITelemetryDefaultTagGenerator> _tagGenerators;

        /// <summary>
        /// Null until GetDefaultTags first finishes. After that this class only ever replaces the
        /// whole dictionary and never edits it in place.
        /// </summary>
        private IDictionary<string, string> _tagsCache;

        /// <summary>
        /// Null until GetMachineId stores a non-null id.
        /// </summary>
        private string _machineIdCache;

        public bool AreTagsCached => _tagsCache != null;

        public bool IsMachineIdCached => _machineIdCache != null;

        /// <summary>
        /// Enum representation of the type of Team Server environment this agent is connecting to.
        /// </summary>
        private enum TeamServerEnvironment
        {
            /// <summary>
            /// Value representing a state in which the TeamServer environment cannot be determined
            /// </summary>
            Unknown,
            /// <summary>
            /// Represents a Saas environment pointed at app.telrariosecurity.com
            /// </summary>
            SaaSDefault,
            /// <summary>
            /// Represents a Saas environment pointed at a different *.telrariosecurity.com URL
            /// </summary>
            SaaSCustom,
            /// <summary>
            /// Represents ONSITE or ETC
            /// </summary>
            Eop,
            /// <summary>
            /// Returned when the API URL could not be interpreted
            /// </summary>
            Error
        }

        public TelemetryTagContainer(
            MachineIdGetter machineIdGetter,
            InstallationTypeGetter installationTypeGetter,
            IsDockerContainerGetter isDockerContainerGetter,
            KernelVersionGetter kernelVersionGetter,
            OsBuildVersionGetter osBuildVersionGetter,
            OsInformationGetter osInformationGetter,
            OsPlatformGetter osPlatformGetter,
            ProductTypeGetter productTypeGetter,
            IsPublicTelemetryBuild isPublicBuildGetter,
            AgentInstallTypeGetter agentInstallTypeGetter,
            IRuntimeUtil runtimeUtil,
            INetFrameworkVersionProvider netFrameworkVersionProvider,
            IConfiguration config,
            ICollection<ITelemetryDefaultTagGenerator> tagGenerators
        )
        {
            this._machineIdGetter = machineIdGetter;
            _installationTypeGetter = installationTypeGetter;
            _isDockerContainerGetter = isDockerContainerGetter;
            _kernelVersionGetter = kernelVersionGetter;
            _osBuildVersionGetter = osBuildVersionGetter;
            _osInformationGetter = osInformationGetter;
            _osPlatformGetter = osPlatformGetter;
            _productTypeGetter = productTypeGetter;
            _isPublicBuildGetter = isPublicBuildGetter;
            _agentInstallTypeGetter = agentInstallTypeGetter;
            _runtimeUtil = runtimeUtil;
            _netFrameworkVersionProvider = netFrameworkVersionProvider;
            _config = config;
            _tagGenerators = tagGenerators;

            // This keeps the instance attached to the configuration's event until Dispose detaches
            // it.
            _config.ConfigChanged += OnConfigChanged;
        }

        public async Task<IDictionary<string, string>> GetDefaultTags(CancellationToken cancellationToken = default)
        {
            // Once the tags are cached, later calls return the same dictionary without querying
            // the getters or generators again, so only the config-driven flags can ever change.
            if (_tagsCache != null)
            {
                return _tagsCache;
            }

            // The linked source is cancelled by the caller's token or after five minutes, and it
            // is disposed when this block exits.
            using (var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                linkedToken.CancelAfter(TimeSpan.FromMinutes(TelemetryTimeoutMinutes));

                // Both osName and osVersion come from this one result. If it is null, both tags
                // get null values instead of throwing.
                var osVersionInfo = _osInformationGetter.GetOsVersion();

                // Every value is stored as a string: flags from GetBoolValue become "True" or
                // "False", and teamServerEnvironment holds the enum member name, such as
                // "SaaSDefault".
                IDictionary<string, string> tags = new Dictionary<string, string>
                {
                    { "tagsVersion", "v1" },
                    { "isPublicBuild", _isPublicBuildGetter.IsPublicBuild().ToString() },
                    { "isDockerContainer", _isDockerContainerGetter.IsDockerContainer().ToString() },
                    { "isAzureAppService", _runtimeUtil.AzureEnvironment.ToString() },
                    { "osBuildVersion", _osBuildVersionGetter.GetBuildVersion() },
                    { "osInstallationType", _installationTypeGetter.GetInstallationType() },
                    { "osKernelVersion", _kernelVersionGetter.GetKernelVersion() },
                    { "osName",  osVersionInfo?.Name },
                    { "osPlatform", _osPlatformGetter.GetOsPlatform().ToString() },
                    { "osProductType", _productTypeGetter.GetProductType() },
                    { "osVersion", osVersionInfo?.Version },
                    { "dotNetRuntimeType", _runtimeUtil.NetFramework ? "Framework" : "Core" },
                    { "telrarioVersion", VersionUtil.CurrentVersion.ToString() },
                    { "featureAssessEnabled", _config.GetBoolValue("assess.enable").ToString() },
                    { "featureProtectEnabled", _config.GetBoolValue("protect.enable").ToString() },
                    { "teamServerEnvironment", GetTeamServerEnvironment().ToString() },
                    { "agentInstallType", _agentInstallTypeGetter.GetAgentInstallType() }
                };

                // Exactly one runtime-version key is added. On .NET Framework its name depends on
                // InsideAgentService; otherwise it is dotNetCoreRuntimeVersion.
                if (_runtimeUtil.NetFramework)
                {
                    var dotNetVersion = SafelyFetchDotNetVersionInfo();
                    if (_runtimeUtil.InsideAgentService)
                    {
                        // When running as a User Agent, this value is cached and will not update based on the hosted app pools/processes version
                        tags["dotNetFrameworkHighestDetectedVersion"] = dotNetVersion;
                    }
                    else
                    {
                        // When running inside the process we can make sure the tags are dynamic and include a value that can change based on when the API is invoked
                        tags["dotNetFrameworkRuntimeVersion"] = dotNetVersion;
                    }
                }
                else
                {
                    tags["dotNetCoreRuntimeVersion"] = _runtimeUtil.NetCoreVersion;
                }

                // Generators run one at a time in collection order, each awaited before the next.
                // tags.Add throws ArgumentException if a generator returns a key that is already
                // present, including a built-in one. Any exception here leaves the cache unset, so
                // the next call rebuilds everything.
                foreach (var generator in _tagGenerators)
                {
                    var generatedTags = await generator.CreateTags(cancellationToken);
                    foreach (var tag in generatedTags)
                    {
                        tags.Add(tag);
                    }
                }

                // This is checked again after the awaits: if another call cached its tags first,
                // that dictionary wins and this call's dictionary is discarded, so callers end up
                // sharing one instance.
                if (_tagsCache == null)
                {
                    _tagsCache = tags;
                }

                return _tagsCache;
            }
        }

        /// <summary>
        /// Never throws: a null version or any exception from the provider gives "Unknown", and the
        /// exception is only written to the debug log.
        /// </summary>
        private string SafelyFetchDotNetVersionInfo()
        {
            try
            {
                var version = _netFrameworkVersionProvider.GetInstalledVersion();
                return version == null ? "Unknown" : version.ToString();
            }
            catch (Exception ex)
            {
                Logging.LogDebug($"A handled exception occurred when fetching the runtime version. {ex}");
                return "Unknown";
            }
        }

        /// <summary>
        /// Callers calling this method MUST AWAIT the result or we'll terminate the request early.
        /// To avoid DoS attempts we MUST NOT call this method on every request.
        /// </summary>
        public async Task<string> GetMachineId(CancellationToken cancellationToken = default)
        {
            if (_machineIdCache != null)
            {
                return _machineIdCache;
            }

            using (var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                linkedToken.CancelAfter(TimeSpan.FromMinutes(TelemetryTimeoutMinutes));

                if (_machineIdCache == null)
                {
                    // A null result is stored as null, so the cache stays empty and the getter
                    // runs again on the next call.
                    _machineIdCache = await _machineIdGetter.GetMachineIdAsync(cancellationToken);
                }

                return _machineIdCache;
            }
        }

        /// <summary>
        /// Patches only the two feature flags in the cached tags. The new values come from the
        /// configuration itself, not from the event arguments.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            const string assessEnabledName = "assess.enable";
            const string featureAssessEnabledTagName = "featureAssessEnabled";

            const string protectEnabledName = "protect.enable";
            const string featureProtectEnabledTagName = "featureProtectEnabled";

            // Before the first GetDefaultTags finishes there is nothing to patch, and the flags
            // will be read fresh when the tags are built.
            if (_tagsCache == null)
            {
                return;
            }

            // Changes to any other key, such as api.url, leave the cache untouched, so
            // teamServerEnvironment keeps the value it had when the tags were first built.
            var shouldUpdate = e.ChangedContainsAny(new[] { assessEnabledName, protectEnabledName });
            if (!shouldUpdate)
            {
                return;
            }

            // Edits go into a copy, and the field is reassigned at the end, so a dictionary
            // already returned to a caller is not modified here.
            var newTags = new Dictionary<string, string>(_tagsCache);

            // Each flag is refreshed only if its own key changed. For example, a change to
            // protect.enable alone rewrites featureProtectEnabled and keeps the cached
            // featureAssessEnabled.
            if (e.ChangedContainsAny(new[] { assessEnabledName }))
            {
                newTags[featureAssessEnabledTagName] = _config.GetBoolValue(assessEnabledName).ToString();
            }

            if (e.ChangedContainsAny(new[] { protectEnabledName }))
            {
                newTags[featureProtectEnabledTagName] = _config.GetBoolValue(protectEnabledName).ToString();
            }


            _tagsCache = newTags;
        }

        /// <summary>
        /// Classifies "api.url" by host only. For example, app.telrariosecurity.com gives
        /// SaaSDefault, eu.telrariosecurity.com gives SaaSCustom, and ts.example.org gives Eop. A
        /// null, relative or malformed value gives Error.
        /// </summary>
        private TeamServerEnvironment GetTeamServerEnvironment()
        {
            var apiUrl = _config.GetStringValue("api.url");

            var parsed = Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri);
            if (!parsed)
            {
                return TeamServerEnvironment.Error;
            }

            // Scheme, port and path play no part. The same host with a different scheme or port
            // gives the same result.
            var host = uri.Host;

            // Only the exact default host gives SaaSDefault. Any other host whose text ends with
            // the SaaS domain, compared case-insensitively, gives SaaSCustom, and every other host
            // gives Eop. Unknown is never returned by this method.
            if (!host.Equals("app.telrariosecurity.com", StringComparison.OrdinalIgnoreCase))
            {
                if (!host.EndsWith("telrariosecurity.com", StringComparison.OrdinalIgnoreCase))
                {
                    return TeamServerEnvironment.Eop;
                }

                return TeamServerEnvironment.SaaSCustom;
            }

            return TeamServerEnvironment.SaaSDefault;
        }

        /// <summary>
        /// Removing the handler stops the configuration from calling back into this instance. The
        /// cached tags and machine id stay as they are and can still be read.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
