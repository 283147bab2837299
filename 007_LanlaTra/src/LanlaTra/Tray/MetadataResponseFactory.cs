/*
 * Builds a MetadataResponseContent snapshot describing the agent, the host process and the server.
 * The constructor stores the injected services and takes the application and server info from the
 * sensors environment once. Create derives the request count, asks the tray message factory for
 * the application status, maps that status to an agent status with an optional reason, and merges
 * that reason into the configuration issues. It also flattens the effective configuration into one
 * value per key plus the distinct provider metadata. Dispose disposes the injected effective
 * configuration calculator, so this factory owns it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Ipc.Sdk.Models;
using LanlaTra.Model;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Tray;

public class MetadataResponseFactory : IDisposable
{
    private readonly IRuntimeUtil _runtimeUtil;
    private readonly IApplicationActivityTracker _applicationActivityTracker;
    private readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
    private readonly INetFrameworkVersionProvider _netFrameworkVersionProvider;
    private readonly StartupContext _startupContext;
    private readonly IConfiguration _configuration;
    private readonly EffectiveConfigurationCalculator _effectiveConfigurationCalculator;
    private readonly IConfigIssueCache _configIssueCache;
    private readonly AgentExplorerStatistics _agentExplorerStatistics;
    private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
    private readonly IHostingMode _hostingMode;
    private readonly SensorsApplicationInfo _appInfo;
    private readonly IRequestServerInfo _serverInfo;
    private readonly ITelrarioDirectoryProvider _telrarioDirectoryProvider;
    /// <summary>
    /// Set by the field initializer when the factory is constructed, so every Create call reports
    /// the same value.
    /// </summary>
    private readonly DateTimeOffset _startupTime = DateTimeOffset.Now;

    public MetadataResponseFactory(
        IRuntimeUtil runtimeUtil,
        IApplicationActivityTracker applicationActivityTracker,
        ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory,
        INetFrameworkVersionProvider netFrameworkVersionProvider,
        StartupContext startupContext,
        IConfiguration configuration,
        EffectiveConfigurationCalculator effectiveConfigurationCalculator,
        IDiscoveredRouteRepository discoveredRouteRepository,
        ISensorsEnvironment sensorsEnvironment,
        IHostingMode hostingMode,
        IConfigIssueCache configIssueCache,
        AgentExplorerStatistics agentExplorerStatistics,
        ITelrarioDirectoryProvider telrarioDirectoryProvider)
    {
        _runtimeUtil = runtimeUtil;
        _applicationActivityTracker = applicationActivityTracker;
        _trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
        _netFrameworkVersionProvider = netFrameworkVersionProvider;
        _startupContext = startupContext;
        _configuration = configuration;
        _effectiveConfigurationCalculator = effectiveConfigurationCalculator;
        _configIssueCache = configIssueCache;
        _agentExplorerStatistics = agentExplorerStatistics;
        _discoveredRouteRepository = discoveredRouteRepository;
        _hostingMode = hostingMode;
        // Only these two references are kept; the sensors environment itself is not stored.
        _appInfo = sensorsEnvironment.AppInfo;
        _serverInfo = sensorsEnvironment.ServerInfo;
        _telrarioDirectoryProvider = telrarioDirectoryProvider;
    }

    public MetadataResponseContent Create()
    {
        // Falls back to 0 when no remote-status statistics exist; the count feeds the tray
        // message, whose status and totals are used below.
        var requestCount = GetRequestCount();
        var trayAppUpdateMessage = _trayAppUpdateMessageFactory.Create(requestCount);

        // On .NET Core this uses NetCoreVersion; otherwise a null installed version yields ".NET
        // Framework <unknown version>".
        var runtimeVersion = _runtimeUtil.NetCore
            ? $".NET {_runtimeUtil.NetCoreVersion}"
            : $".NET Framework {_netFrameworkVersionProvider.GetInstalledVersion()?.ToString() ?? "<unknown version>"}";

        var effectiveConfiguration = _effectiveConfigurationCalculator.GetEffectiveConfiguration();
        // Drops null ProviderFriendlyMetadata entries and duplicates; the null-forgiving operator
        // only silences nullability, since the nulls are already filtered out.
        var yamlFilePaths = effectiveConfiguration
            .Select(x => x.ProviderFriendlyMetadata)
            .Where(x => x != null)
            .Distinct()
            .ToList()!;

        // Grouping by key keeps ToDictionary from throwing on duplicate keys. Only the first entry
        // of each group is kept: if two providers both supply "api.url", the value, source and
        // redaction flag come from whichever appears first.
        var effectiveConfigurationValues = effectiveConfiguration
            .GroupBy(x => x.Key)
            .ToDictionary(x => x.Key, x =>
            {
                var information = x.First();
                return new MetadataResponseEffectiveConfigValueContent
                {
                    Redacted = information.Redacted,
                    Source = information.ProviderFriendlyName,
                    Value = information.ResponseValue
                };
            });

        // Unreported is reported as Degraded with no reason. ShouldBeAnalyzed becomes Degraded
        // when any config issue is cached and Online otherwise. Every other listed status carries
        // a reason. Any status without a case throws ArgumentOutOfRangeException, so a new
        // ApplicationStatus value needs a case here or Create fails.
        AgentStatusWithReason statusWithReason = trayAppUpdateMessage.AppStatus switch
        {
            ApplicationStatus.Unreported => new(AgentStatus.Degraded),
            ApplicationStatus.Archived => new(AgentStatus.Archived, $"The application was archived and will be ignored."),
            ApplicationStatus.AppCreateFailed => new(AgentStatus.Faulted, $"Failed to communicate with the Telrario UI (App Create failed)."),
            ApplicationStatus.ServerStartFailed => new(AgentStatus.Faulted, $"Failed to communicate with the Telrario UI (Server Start failed)."),
            ApplicationStatus.MetadataError => new(AgentStatus.Faulted, $"Failed to communicate with the Telrario UI (Metadata error)."),
            ApplicationStatus.Error => new(AgentStatus.Faulted, $"An unknown error occurred while starting. Check the log for more information."),
            ApplicationStatus.ShouldBeAnalyzed => _configIssueCache.GetConfigIssues().Any()
                ? new(AgentStatus.Degraded)
                : new(AgentStatus.Online),
            _ => throw new ArgumentOutOfRangeException()
        };

        // The issues are copied into a new list before the reason is appended, so the collection
        // returned by the cache is not changed.
        var configIssues = _configIssueCache.GetConfigIssues();
        if (statusWithReason.ErrorReason != null)
        {
            configIssues = new List<string>(configIssues) { statusWithReason.ErrorReason };
        }

        // AgentType and AgentBitness come from runtime flags; bitness follows
        // X64BitOperatingSystem and otherwise reports "x86".
        var response = new MetadataResponseContent
        {
            AgentStatus = statusWithReason.Status,
            AgentVersion = VersionUtil.CurrentVersion.ToString(),
            AgentType = _runtimeUtil.NetCore ? ".NET Core" : ".NET Framework",
            AgentModes = GetModes(),
            AgentUrl = _configuration.GetStringValue("api.url"),
            AgentEffectiveConfiguration = new MetadataResponseEffectiveConfigState
            {
                Issues = configIssues,
                State = effectiveConfigurationValues,
                YamlFilePaths = yamlFilePaths
            },
            AgentIsConnected = _appInfo.IsConnected,
            AgentBitness = _runtimeUtil.X64BitOperatingSystem ? "x64" : "x86",
            AgentStartupTime = _startupTime,
            AgentLogsDirectory = _telrarioDirectoryProvider.LogDirectory,
            AppPid = Process.GetCurrentProcess().Id,
            AppName = _appInfo.AppName,
            AppPhysicalPath = _appInfo.PhysicalPath,
            AppVirtualPath = _appInfo.VirtualPath,
            AppUser = GetCurrentUser(),
            AppWorkingDirectory = System.Environment.CurrentDirectory,
            AppDiscoveredRoutes = _discoveredRouteRepository.GetRouteCount(null),
            AppObservedRoutes = _agentExplorerStatistics.GetUniqueCount(),
            AppTotalRequests = trayAppUpdateMessage.TotalRequests,
            ServerPath = _serverInfo.ServerPath,
            ServerCommandLine = System.Environment.CommandLine,
            ServerName = _serverInfo.ServerName,
            ServerType = _serverInfo.ServerType,
            RuntimeVersion = runtimeVersion,
            Metadata = new Dictionary<string, string>
            {
                { "AppDomain", AppDomain.CurrentDomain.FriendlyName },
                { "StartupContext.ApplicationRootPath", _startupContext.ApplicationRootPath ?? "<unknown>" },
                { "StartupContext.ApplicationName", _startupContext.ApplicationName ?? "<unknown>" },
                { "StartupContext.EnvironmentName", _startupContext.EnvironmentName },
                { "StartupContext.ServerExecutablePath", _startupContext.ServerExecutablePath ?? "<unknown>" },
                { "StartupContext.VirtualRootPath", _startupContext.VirtualRootPath },
                { "StartupContext.WebRootPath", _startupContext.WebRootPath ?? "<unknown>" },
                { "AppStatus", trayAppUpdateMessage.AppStatus.ToString() },
                { "HostingMode", _hostingMode.GetHostingMode() },
                { "AppPoolName", trayAppUpdateMessage.AppPoolName ?? "<unknown>" }
            }
        };

        return response;
    }

    private int GetRequestCount()
    {
        // Returns 0 when StatisticsForRemoteStatuses is null.
        return _applicationActivityTracker.StatisticsForRemoteStatuses?.RequestCount ?? 0;
    }

    /// <summary>
    /// Returns one entry per enabled flag among assess, protect and inventory, and an empty set
    /// when none is enabled. Because the result is a set, callers should not depend on its order.
    /// </summary>
    private IReadOnlyCollection<string> GetModes()
    {
        var modes = new HashSet<string>();

        if (_configuration.GetBoolValue("assess.enable"))
        {
            modes.Add("assess");
        }

        if (_configuration.GetBoolValue("protect.enable"))
        {
            modes.Add("protect");
        }

        if (_configuration.GetBoolValue("inventory.enable"))
        {
            modes.Add("inventory");
        }

        return modes;
    }

    private string GetCurrentUser()
    {
        try
        {
            if (_runtimeUtil.OsWindows)
            {
                return $"{System.Environment.UserDomainName}\\{System.Environment.UserName}";
            }
        }
        catch
        {
        }

        // This call is outside the try, so an exception thrown here reaches the caller of Create.
        return System.Environment.UserName;
    }

    /// <summary>
    /// Disposing the factory also disposes the calculator injected into it.
    /// </summary>
    public void Dispose() => _effectiveConfigurationCalculator.Dispose();

    /// <summary>
    /// Pairs an agent status with an optional reason; a null reason means nothing is added to the
    /// configuration issues.
    /// </summary>
    private record AgentStatusWithReason(AgentStatus Status, string? ErrorReason = null);
}
