/*
 * Builds a fresh snapshot of agent and host metadata on each call to Create. It combines runtime
 * and OS details, configuration values, application and server info objects taken from the sensors
 * environment at construction, and counters read from AgentExplorerStatistics at call time.
 * Assess, protect and composition figures come straight from the statistics. Two static helpers
 * reshape the protect sink and composition library dictionaries into string-keyed response maps,
 * while GetModes and GetCurrentUser supply the enabled mode names and the process user. Dispose
 * releases the EffectiveConfigurationCalculator, which the factory uses only there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Utilities;
using LanlaTra.Diagnostics.Features;
using LanlaTra.Ipc.Sdk.Models;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using static LanlaTra.Diagnostics.Features.CompositionFeature;
using static LanlaTra.Diagnostics.Features.ProtectFeature;
using Sink = LanlaTra.Diagnostics.Features.ProtectFeature.Sink;
using V1MetadataResponseContent = LanlaTra.Ipc.Sdk.Models.V1MetadataResponseContent;
using V1Metadata = LanlaTra.Ipc.Sdk.Models.V1Metadata;

namespace LanlaTra.Diagnostics
{
    /// <summary>
    /// Creates instances of <see cref="V1MetadataResponseContent"/> that are full of metrics about and information 
    /// about this .NET Core Agent at the time the method is called.
    /// </summary>
    public class MetadataResponseFactory : IDisposable
    {
        /// <summary>
        /// Decides the runtime description, the agent type, the bitness string and whether the
        /// Windows domain-qualified user is attempted.
        /// </summary>
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly INetFrameworkVersionProvider _netFrameworkVersionProvider;
        private readonly StartupContext _startupContext;
        private readonly IConfiguration _configuration;
        private readonly EffectiveConfigurationCalculator _effectiveConfigurationCalculator;
        private readonly AgentExplorerStatistics _agentExplorerStatistics;
        private readonly IHostingMode _hostingMode;
        /// <summary>
        /// Held from construction. Create reads this object's properties on every call, but a later
        /// replacement of the environment's AppInfo would not be seen.
        /// </summary>
        private readonly SensorsApplicationInfo _appInfo;
        private readonly IRequestServerInfo _serverInfo;
        private readonly ITelrarioDirectoryProvider _telrarioDirectoryProvider;
        private readonly AgentStatusCalculator _agentStatusCalculator;
        /// <summary>
        /// Set by the field initializer when the factory is constructed, so AgentStartupTime
        /// reports the factory's creation time rather than the process start. It stays the same
        /// across every Create call.
        /// </summary>
        private readonly DateTimeOffset _startupTime = DateTimeOffset.Now;
        private readonly IApplicationAppPoolFactory _appPoolFactory;

        public MetadataResponseFactory(
            IRuntimeUtil runtimeUtil,
            INetFrameworkVersionProvider netFrameworkVersionProvider,
            StartupContext startupContext,
            IConfiguration configuration,
            EffectiveConfigurationCalculator effectiveConfigurationCalculator,
            ISensorsEnvironment sensorsEnvironment,
            IHostingMode hostingMode,
            AgentExplorerStatistics agentExplorerStatistics,
            ITelrarioDirectoryProvider telrarioDirectoryProvider,
            AgentStatusCalculator agentStatusCalculator,
            IApplicationAppPoolFactory appPoolFactory
        )
        {
            _runtimeUtil = runtimeUtil;
            _netFrameworkVersionProvider = netFrameworkVersionProvider;
            _startupContext = startupContext;
            _configuration = configuration;
            _effectiveConfigurationCalculator = effectiveConfigurationCalculator;
            _hostingMode = hostingMode;
            _agentExplorerStatistics = agentExplorerStatistics;
            _telrarioDirectoryProvider = telrarioDirectoryProvider;
            _agentStatusCalculator = agentStatusCalculator;
            _appPoolFactory = appPoolFactory;
            _appInfo = sensorsEnvironment.AppInfo;
            _serverInfo = sensorsEnvironment.ServerInfo;
        }

        /// <summary>
        /// Create a metadata response. 
        /// </summary>
        public V1MetadataResponseContent Create()
        {
            // On .NET Core the version comes from the runtime helper. On .NET Framework the
            // installed version is looked up, and a null result gives ".NET Framework <unknown
            // version>".
            var runtimeVersion = _runtimeUtil.NetCore
                ? ".NET " + _runtimeUtil.NetCoreVersion
                : ".NET Framework " + (_netFrameworkVersionProvider.GetInstalledVersion()?.ToString() ?? "<unknown version>");

            // Status and its details come from a single GetStatus call, so both describe the same
            // moment.
            _agentStatusCalculator.GetStatus().Deconstruct(out var status, out var statusDetails);

            // Every value here is read at this call, except the captured startup time and the app
            // and server info objects held since construction, so counters such as
            // AppTotalRequests can differ between two calls. In Metadata, null application name,
            // server executable path, web root path and app pool name become "<unknown>", while
            // the other entries are passed through as they are.
            var content = new V1MetadataResponseContent
            {
                AgentStatus = status,
                AgentType = _runtimeUtil.NetCore ? ".NET Core" : ".NET Framework",
                AgentVersion = VersionUtil.CurrentVersion.ToString(),
                AgentModes = GetModes(),
                AgentUrl = _configuration.GetStringValue("api.url"),
                AgentEffectiveConfiguration = statusDetails,
                AgentIsConnected = _appInfo.IsConnected,
                AgentBitness = _runtimeUtil.ProcessArchitectureString,
                AgentStartupTime = _startupTime,
                AgentLogsDirectory = _telrarioDirectoryProvider.LogDirectory,
                AppPid = Process.GetCurrentProcess().Id,
                AppName = _appInfo.AppName,
                AppPhysicalPath = _appInfo.PhysicalPath,
                AppVirtualPath = _appInfo.VirtualPath,
                AppUser = GetCurrentUser(),
                AppWorkingDirectory = Environment.CurrentDirectory,
                AppTotalRequests = _agentExplorerStatistics.GetRequestsObservedCount(),
                ServerPath = _serverInfo.ServerPath,
                ServerCommandLine = Environment.CommandLine,
                ServerName = _serverInfo.ServerName,
                ServerType = _serverInfo.ServerType,
                Features = new V1MetadataFeatures
                {
                    Assess = new V1Metadata.V1MetadataAssessFeature
                    {
                        Enabled = _agentExplorerStatistics.Assess.GetEnabled(),
                        TotalDiscoveredRoutes = _agentExplorerStatistics.Assess.GetDiscoveredRoutesCount(),
                        TotalObservedRoutes = _agentExplorerStatistics.Assess.GetObservedRoutesCount(),
                        LastObservedVulnerability = _agentExplorerStatistics.Assess.GetLastObservedVulnerability(),
                        TotalObservedVulnerabilities = _agentExplorerStatistics.Assess
                            .GetObservedVulnerabilityCount()
                    },
                    Protect = new V1Metadata.V1MetadataProtectFeature
                    {
                        Enabled = _agentExplorerStatistics.Protect.GetEnabled(),
                        LastObservedAttack = _agentExplorerStatistics.Protect.GetLastObservedAttack(),
                        TotalObservedAttacks = _agentExplorerStatistics.Protect.GetObservedAttacksCount(),
                        ObservedSinks = ToSinkMetrics(_agentExplorerStatistics.Protect.GetObservedSinks())
                    },
                    Composition = new V1Metadata.V1MetadataCompositionFeature
                    {
                        Enabled = _agentExplorerStatistics.Composition.GetEnabled(),
                        TotalObservedDatabases = _agentExplorerStatistics.Composition.GetDatabaseObservedCount(),
                        TotalObservedWebServices = _agentExplorerStatistics.Composition.GetWebServiceObservedCount(),
                        TotalObservedLdapEndpoints = _agentExplorerStatistics.Composition.GetLdapEndpointObservedCount(),
                        Libraries = ToLibraryMetrics(
                            _agentExplorerStatistics.Composition.GetObservedLibraries()
                        )
                    }
                },
                RuntimeVersion = runtimeVersion,
                Metadata = new Dictionary<string, string>
                {
                    {"AppDomain", AppDomain.CurrentDomain.FriendlyName},
                    {"StartupContext.ApplicationRootPath", _startupContext.ApplicationRootPath},
                    {"StartupContext.ApplicationName", _startupContext.ApplicationName ?? "<unknown>"},
                    {"StartupContext.EnvironmentName", _startupContext.EnvironmentName},
                    {"StartupContext.ServerExecutablePath", _startupContext.ServerExecutablePath ?? "<unknown>"},
                    {"StartupContext.VirtualRootPath", _startupContext.VirtualRootPath},
                    {"StartupContext.WebRootPath", _startupContext.WebRootPath ?? "<unknown>"},
                    {"HostingMode", _hostingMode.GetHostingMode()},
                    {"AppPoolName", _appPoolFactory.GetApplicationAppPoolName() ?? "<unknown>"}
                }
            };

            return content;
        }

        /// <summary>
        /// Transforms the dictionary on <see cref="Protect"/> into a more concise and sensible API.
        /// </summary>
        private static IReadOnlyDictionary<string, V1Metadata.V1MetadataResponseObservedSinkMetric> ToSinkMetrics(
            IReadOnlyDictionary<ProtectFeature.SinkType, Sink> sinkReports)
        {
            // Unknown sinks are dropped before the switch, so its throwing arms are reached only
            // by a SinkType value without a mapped name. Each remaining type maps to its own
            // kebab-case name, so ToDictionary never meets a duplicate key. For example,
            // DatabaseQuery with ObservedCount 3 becomes "database-query" with TotalObserved 3.
            return sinkReports
                .Where(x => x.Key != SinkType.Unknown)
                .ToDictionary(
                    x =>
                    {
                        return x.Key switch
                        {
                            SinkType.Deserialization => "deserialization",
                            SinkType.FileOperation => "file-operation",
                            SinkType.DatabaseQuery => "database-query",
                            SinkType.FileUpload => "file-upload",
                            SinkType.ProcessStart => "process-start",
                            SinkType.Unknown => throw new ArgumentOutOfRangeException(),
                            _ => throw new ArgumentOutOfRangeException()
                        };
                    },
                    x => new V1Metadata.V1MetadataResponseObservedSinkMetric
                    {
                        LastObserved = x.Value.LastObserved,
                        TotalObserved = x.Value.ObservedCount
                    });
        }

        /// <summary>
        /// Transforms the dictionary on <see cref="Composition"/> into a more concise and sensible API.
        /// </summary>
        private static IReadOnlyDictionary<string, V1Metadata.V1MetadataResponseAppLibraryContent>
            ToLibraryMetrics(
                IReadOnlyDictionary<ulong, Library> sinkReports)
        {
            // Library ids become decimal strings and module paths are joined with a comma and a
            // space. An id of 42 with paths "a" and "b" therefore yields key "42" and modulePaths
            // "a, b". The source keys are unique, so the string keys are unique too.
            return sinkReports.ToDictionary(
                x => x.Key.ToString(),
                x => new V1Metadata.V1MetadataResponseAppLibraryContent
                {
                    Version = x.Value.Version,
                    FriendlyName = x.Value.FriendlyName,
                    TotalDiscoveredClasses = x.Value.TotalDiscoveredClasses,
                    TotalObservedClasses = x.Value.TotalObservedClasses,
                    Metadata = new Dictionary<string, string>
                    {
                        {
                            "modulePaths", string.Join(", ", x.Value.ModulePaths)
                        }
                    }
                });
        }

        /// <summary>
        /// Get a collection of the features that are currently enabled.
        /// </summary>
        /// <returns>A collection of enabled features, lower-case.</returns>
        private IReadOnlyCollection<string> GetModes()
        {
            // A set keeps each name once. When no feature is enabled, an empty collection is
            // returned.
            var modes = new HashSet<string>();

            if (_agentExplorerStatistics.Assess.GetEnabled())
                modes.Add("assess");

            if (_agentExplorerStatistics.Protect.GetEnabled())
                modes.Add("protect");

            // The composition feature is reported under the mode name "inventory".
            if (_agentExplorerStatistics.Composition.GetEnabled())
                modes.Add("inventory");

            return modes;
        }

        /// <summary>
        /// Tries to get the current "Domain\Username".
        /// Linux and MacOS does not currently deliver domain names, so this is not supported.
        /// </summary>
        /// <returns>Currently running Domain\Username or Username.</returns>
        private string GetCurrentUser()
        {
            try
            {
                // Any exception from the OS check or the domain name lookup is swallowed, and the
                // method falls back to the bare user name below. That bare name is also the result
                // on non-Windows systems.
                if (_runtimeUtil.OsWindows)
                {
                    return Environment.UserDomainName + @"\" + Environment.UserName;
                }
            }
            catch
            {
                // nop
            }

            return Environment.UserName;
        }

        public void Dispose()
        {
            // The factory disposes the calculator it was given, so that instance is no longer
            // usable elsewhere after this call.
            _effectiveConfigurationCalculator.Dispose();
        }
    }
}
