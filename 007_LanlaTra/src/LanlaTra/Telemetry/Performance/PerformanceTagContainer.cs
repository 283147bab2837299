using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Telemetry.Data.Getters;
using DalteNo.Utilities;
using LanlaTra.Telemetry.Data.Getters;
using NLog;

namespace LanlaTra.Telemetry.Performance
{
  /// <summary>
  /// Stores Telrario Agent Performance Tags
  /// to maintain consistency between messages
  /// </summary>
  public class PerformanceTagContainer : IPerformanceTagContainer, IDisposable
  {
    /// <summary>
    /// The logger is shared by all instances and is only used when the framework version lookup
    /// fails.
    /// </summary>
    private static readonly ILogger Logger = NLogManager.CreateLogger("PerformanceTagContainer");

    /// <summary>
    /// Configuration containing our current settings.
    /// </summary>
    private readonly IConfiguration _config;

    /// <summary>
    /// Provides the OS installation type
    /// </summary>
    private readonly InstallationTypeGetter _installationTypeGetter;

    /// <summary>
    /// Need this to distinguish between Kernel version and Docker version
    /// </summary>
    /// <value>Whether we're inside Docker container or not</value>
    private readonly IsDockerContainerGetter _isDockerContainerGetter;

    /// <summary>
    /// Get the kernel/docker version
    /// If we are not running inside Docker, then this provides the Kernel version
    /// If we are running inside Docker, this provides the Docker version
    /// </summary>
    private readonly KernelVersionGetter _kernelVersionGetter;

    /// <summary>
    /// Provides the OS build version
    /// </summary>
    private readonly OsBuildVersionGetter _osBuildVersionGetter;

    /// <summary>
    /// We'll get our OS version
    /// </summary>
    private readonly OsInformationGetter _osInformationGetter;

    /// <summary>
    /// Platform getter
    /// </summary>
    private readonly OsPlatformGetter _osPlatformGetter;

    /// <summary>
    /// Product type getter
    /// </summary>
    private readonly ProductTypeGetter _productTypeGetter;

    /// <summary>
    /// Provides whether this is a public build
    /// </summary>
    private readonly IsPublicTelemetryBuild _isPublicBuildGetter;

    /// <summary>
    /// Provides various environmental data about CLR
    /// Injected because tests
    /// </summary>
    private readonly IRuntimeUtil _runtimeUtil;

    /// <summary>
    /// Informs us which runtime versions of the ASP .Net framework are installed
    /// </summary>
    private readonly INetFrameworkVersionProvider _netFrameworkVersionProvider;

    /// <summary>
    /// Determines whether the agent is running on a dev or prod environment
    /// </summary>
    private readonly TeamServerEnvironmentGetter _teamServerEnvironmentGetter;

    /// <summary>
    /// If the agent is a part of a .Net framework process,
    /// this determines whether the hosting process is IIS Express.
    /// </summary>
    private readonly ProcessHostGetter _processHostGetter;

    /// <summary>
    /// The actual internal tags storage
    /// </summary>
    private Dictionary<string, string> _tagsCache = null;

    /// <summary>
    /// Whether we're initialized.
    /// We're initialized when we build the cache the first time.
    /// </summary>
    public bool AreTagsCached => _tagsCache != null;

    /// <summary>
    /// Initializes telemetry tags.
    /// </summary>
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
      // The subscription lasts until Dispose runs. The config holds a reference back to this
      // instance until then.
      config.ConfigChanged += OnConfigChanged;
    }

    /// <summary>
    /// Gets constant telemetry values - which should not change in runtime execution.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetDefaultTags()
    {
      // Return immediately if cache is already built
      if (_tagsCache != null)
      {
        return _tagsCache;
      }
      // Build telemetry tags
      Dictionary<string, string> tags = new Dictionary<string, string> 
      {
        {"tagsVersion", "v1"},
        {"dotNetRuntimeType", _runtimeUtil.NetFramework ? "Framework" : "Core"},
        {"isPublicBuild", _isPublicBuildGetter.IsPublicBuild().ToString()},
        {"telrarioVersion", VersionUtil.CurrentVersion.ToString()},
        {"featureAssessEnabled", _config.GetBoolValue("assess.enable").ToString()},
        {"featureProtectEnabled", _config.GetBoolValue("protect.enable").ToString()},
        {"agentLibEnabled", _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib").ToString()},
        {"teamServerEnvironment", _teamServerEnvironmentGetter.GetTeamServerEnvironment().ToString()},
        {"loggingLevel", _config.GetLoggingLevelValue("agent.logger.level").ToString()},
        {"hosting_w3wp", _processHostGetter.IsW3wp().ToString()},
        {"hosting_out_of_process", _processHostGetter.IsOutOfProcess().ToString()},
        {"hosting_iis_express", _processHostGetter.IsIisExpress().ToString()},
        {"hosting_owin_hosted", _processHostGetter.IsOwinHosted().ToString()},
        {"isDockerContainer", _isDockerContainerGetter.IsDockerContainer().ToString()},
        {"osKernelVersion", _kernelVersionGetter.GetKernelVersion()},
        {"osPlatform", _osPlatformGetter.GetOsPlatform().ToString()},
        {"osArchitecture", _runtimeUtil.OsArchitectureString},
        {"processArchitecture", _runtimeUtil.ProcessArchitectureString}
      };

      // add os information
      var osInfo = _osInformationGetter.GetOsVersion();
      // OS name and version are left out entirely when unavailable, rather than added as empty
      // values. The three lookups below do the same for their own tags.
      if (osInfo != null)
      {
        tags.Add("osName", osInfo.Name);
        tags.Add("osVersion", osInfo.Version);
      }
      
      string buildVersion = _osBuildVersionGetter.GetBuildVersion();
      if (buildVersion != null)
      {
        // Add would throw on a duplicate key. Each of these keys is added only once, after the
        // initializer, which doesn't use them.
        tags.Add("osBuildVersion", buildVersion);
      }

      string installationType = _installationTypeGetter.GetInstallationType();
      if (installationType != null)
      {
        tags.Add("osInstallationType", installationType);
      }

      string productType = _productTypeGetter.GetProductType();
      if (productType != null)
      {
        tags.Add("osProductType", productType);
      }

      if (_runtimeUtil.NetFramework)
      {
        // Only reached on .NET Framework. This call never throws and falls back to "Unknown", so
        // one of the two dotNetFwk keys is always present.
        var runtimeVersion = SafelyFetchDotNetVersionInfo();
        // When running inside the agent service, the tag is the highest installed version and not
        // the process's own runtime, so it is stored under a different key.
        if (_runtimeUtil.InsideAgentService)
        {
          tags["dotNetFwkHighestVersion"] = runtimeVersion;
        }
        else
        {
          tags["dotNetFwkRuntimeVersion"] = runtimeVersion;
        }
      }
      else
      {
        var netCoreVersion = _runtimeUtil.NetCoreVersion;
        if (netCoreVersion != null)
        {
          // On Core the runtime tag may be missing. Consumers must not assume a dotNet*Version key
          // exists.
          tags["dotNetCoreRuntimeVersion"] = netCoreVersion;
        }
      }

      // Only the first successful build is stored. When two callers race past the early return,
      // both build a dictionary, and the one that loses the race gets the cached dictionary back
      // rather than its own.
      if (_tagsCache == null)
      {
        _tagsCache = tags;
      }
      // The cache is returned even when this call built the tags itself, so every caller shares
      // one instance.
      return _tagsCache;
    }

    private string SafelyFetchDotNetVersionInfo()
    {
      try
      {
        var version = _netFrameworkVersionProvider.GetInstalledVersion();
        // Both a null version and a thrown exception give the same "Unknown" value. The exception
        // detail only appears in debug logs.
        return version?.ToString() ?? "Unknown";
      }
      catch (Exception e)
      {
        // This is logged at Debug only, because a missing version is expected on some hosts and
        // must not stop the tags from being built.
        Logger.Debug($"A handled exception occurred when fetching the runtime version. {e}");
        return "Unknown";
      }
    }

    private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
    {
      // Return immediately if there's nothing to do.
      if (_tagsCache == null)
      {
        // With no cache yet there is nothing to patch. The next GetDefaultTags call reads the
        // current config values anyway.
        return;
      }
      // When Assess/Protect is enabled/disabled then we need to recreate the tags cache to update this tag.
      if (!e.ChangedContainsAny("assess.enable", "protect.enable"))
      {
        // Other config keys (for example agent.logger.level) can change without any refresh, so
        // loggingLevel and agentLibEnabled keep their first-read values.
        return;
      }
      // Make a clone of the current tags, to modify.
      Dictionary<string, string> newTags = new Dictionary<string, string>(_tagsCache);

      if (e.ChangedContainsAny("assess.enable"))
      {
        newTags["featureAssessEnabled"] = _config.GetBoolValue("assess.enable").ToString();
      }

      if (e.ChangedContainsAny("protect.enable"))
      {
        newTags["featureProtectEnabled"] = _config.GetBoolValue("protect.enable").ToString();
      }
      // Update our new tags.
      _tagsCache = newTags;
    }

    /// <summary>
    /// Unsubscribes from configuration changes.
    /// Implements IDisposable for factory disposal.
    /// </summary>
    public void Dispose() =>
      _config.ConfigChanged -= OnConfigChanged;
  }
}
