/*
 * Connects the sensors of one application to the team server and answers their configuration and
 * message calls. GetConfigurationAndPolicyForApp does the startup work in order: build the local
 * policy, send a blocking server startup, validate and filter the app, send a blocking app create,
 * then queue a server update on the thread pool. Those two responses are written back into the
 * shared environment's ServerInfo and AppInfo. GetConfigUpdate later reads those objects to decide
 * whether the sensors need fresh settings. SendMessage turns each sensor message into a queued
 * request, or hands it to the team server service, according to its type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.MessageHandling;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Client;
using LanlaTra.Sensors.Loggers.Assess;
using Telrario.TeamServer4;
using Telrario.TeamServer4.IP;
using Telrario.TeamServer4.Requests;
using Telrario.TeamServer4.ResponseProcessor;
using Telrario.TeamServer4.Services;
using NLog;
using SearchOption = System.IO.SearchOption;

namespace Telrario.LocalClient
{

    /// <summary>
    /// After construction, the only field that changes is the application name filter, which is
    /// replaced whenever configuration changes.
    /// </summary>
    public class LocalMessageClient : IMessageClient
    {
        private readonly IConfiguration _config;
        private readonly LocalClientEnvironment _clientEnvironment;
        /// <summary>
        /// Not readonly because ChangeConfig swaps in a new instance; readers see either the old
        /// filter or the new one, never a half-built one.
        /// </summary>
        private NameFilteringUtil _applicationFilteringUtil;
        private readonly LocalClientDetailedFindingLogger _detailedFindingLogger;
        private readonly IFile _file;
        private readonly ILanlaTraRuntime _sensorsRuntime;
        private readonly IThreadPool _threadPool;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly ITeamServerService _teamServerService;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly ISensorConfigHelper _sensorConfigHelper;
        private readonly IConfigurationChangeTracker _configurationChangeTracker;

        /// <summary>
        /// Cache the agent language because it won't change for the classcloading client
        /// </summary>
        private readonly string _agentLanguage;

        public LocalMessageClient(
            IConfiguration config,
            LocalClientEnvironment clientEnvironment,
            LocalClientDetailedFindingLogger detailedFindingLogger,
            IFile file,
            ILanlaTraRuntime sensorsRuntime,
            IThreadPool threadPool,
            IAgentLangUtil agentLangUtil,
            ITeamServerCommunication teamServerCommunication,
            ITeamServerService teamServerService,
            IRuntimeUtil runtimeUtil,
            ISensorConfigHelper sensorConfigHelper,
            IConfigurationChangeTracker configurationChangeTracker)
        {
            _config = config;
            _applicationFilteringUtil = new NameFilteringUtil(config, "agent.dotnet.application_blacklist", "agent.dotnet.application_whitelist");
            _clientEnvironment = clientEnvironment;
            _detailedFindingLogger = detailedFindingLogger;
            _file = file;
            _sensorsRuntime = sensorsRuntime;
            _threadPool = threadPool;
            _agentLangUtil = agentLangUtil;
            _teamServerCommunication = teamServerCommunication;
            _teamServerService = teamServerService;
            _runtimeUtil = runtimeUtil;
            _sensorConfigHelper = sensorConfigHelper;
            _configurationChangeTracker = configurationChangeTracker;
            // Read once here and passed to every AppUpdateRequest that SendMessage builds.
            _agentLanguage = _agentLangUtil.GetAgentLanguage();
            // From here on, each configuration change rebuilds the name filter from the same
            // blacklist and whitelist keys.
            _config.ConfigChanged += ChangeConfig;
        }

        /// <summary>
        /// A fresh filter is built rather than the old one being changed, so the filter check in
        /// GetConfigurationAndPolicyForApp always works against a complete instance.
        /// </summary>
        private void ChangeConfig(object sender, ConfigValuesChangedEventArgs e) =>
            _applicationFilteringUtil = new NameFilteringUtil(_config, "agent.dotnet.application_blacklist", "agent.dotnet.application_whitelist");

        /// <inheritdoc />
        public SensorConfigUpdateDTO GetConfigUpdate(AppInfo app, int configVersion)
        {
            // The three versions are added into one number, so a bump to any of them raises it.
            // For example, tracker 2 + server 3 + app 1 = 6: a caller holding 5 gets new settings
            // tagged 6, and a caller holding 6 is told nothing changed.
            IRequestServerInfo serverInfo = _clientEnvironment.ServerInfo;
            IRequestApplicationInfo appInfo = _clientEnvironment.AppInfo;

            // We need to get a full settings value because server and app info may have changed - use config version of local config, serverInfo and appInfo
            int settingConfigVersion = _configurationChangeTracker.CurrentVersion + serverInfo.ConfigVersion + appInfo.ConfigVersion;

            // The caller is asking for an updated config.  To get it, we get a full settings value because server and app info may have changed under us
            if (settingConfigVersion > configVersion)
            {
                Logging.LogInfo($"{nameof(LocalMessageClient)}: New Sensor config for {appInfo.AppName}. Config version: {settingConfigVersion}");
                // Expects ServerInfo.FeatureConfig to be set already, either by the server startup
                // in GetConfigurationAndPolicyForApp or by the activity job.
                SensorConfigDTO settings = _sensorConfigHelper.GetSensorConfig(_config, serverInfo.FeatureConfig.Features, appInfo.CreationSettings);
                return new SensorConfigUpdateDTO
                {
                    ConfigVersion = settingConfigVersion,
                    ShouldUpdate = true,
                    UpdatedSettings = new SensorUpdatedSettings
                    {
                        AppCreationSettings = appInfo.CreationSettings,
                        Protect = settings.Protect,
                        Values = settings.Values
                    }
                };
            }

            // Otherwise, the caller already has most recent config.  Just tell it that so it doesn't have to recreate it's settings object.
            Logging.LogVerbose(() => $"{nameof(LocalMessageClient)}: Sensor config unchanged for {appInfo.AppName}. Config version: {settingConfigVersion}");
            // Echoes the caller's own version back, so the caller's version stays where it was.
            return new SensorConfigUpdateDTO { ConfigVersion = configVersion, ShouldUpdate = false };
        }

        /// <inheritdoc />
        public ConfigPolicyDTO GetConfigurationAndPolicyForApp(AppInfo app)
        {
            Logging.LogInfo(() => $"{nameof(LocalMessageClient)}: GetConfig for " +
                            $"virtual path: {app.VirtualPath}, serverPath: {app.ServerPath}, site: {app.SiteName}, domain: {app.AppDomainName}");
            // The local policy is built before contacting the server so that server-side assess
            // controls can be added to it further down.
            AgentPolicy policy = GetPolicy();

            // Receive Config and Policy from TeamServer
            // Merges TeamServer policy with Agent policy rules.
            ServerFeatureConfig serverFeatureConfig = SendServerStartup();
            // A failed startup returns before validation, filtering and app create, so no app
            // create request is sent.
            if (serverFeatureConfig == null)
            {
                Logging.LogError("Could not get server settings");
                return new ConfigPolicyDTO { AppStatus = ApplicationStatus.SeverSettingsNotFound };
            }

            // Changes policy in place, so the merge below already includes the server's security
            // controls.
            TeamServerRulesHelper.AddAssessSecurityControlsToPolicy(serverFeatureConfig.Features.Assess, policy);

            // Both policy XML strings in the result are produced from this merged policy.
            AgentPolicy mergedPolicy = TeamServerRulesHelper.GetPolicyModifiedByConfiguration(_config, policy, serverFeatureConfig);

            RequestApplicationInfoValidator validator = new RequestApplicationInfoValidator();

            // Runs after the server startup, so a startup request goes out even when the app info
            // turns out to be invalid.
            bool isAppInfoValid = validator.ValidateAndLog(_clientEnvironment.AppInfo);
            if (!isAppInfoValid)
            {
                return new ConfigPolicyDTO { AppStatus = ApplicationStatus.AppInfoValidationError };
            }

            // Any result other than AppProceed stops here, before app create, so a filtered app is
            // never registered with the server.
            if (_applicationFilteringUtil.CheckName(app.AppName) != NameFilteringResult.AppProceed)
            {
                Logging.LogInfo(() => $"{nameof(LocalMessageClient)}: App {app.AppName} will not be analyzed because of white/blacklisting.");
                return new ConfigPolicyDTO { AppStatus = ApplicationStatus.BlackWhiteListed };
            }

            // Besides returning the settings, a successful app create stores them on
            // _clientEnvironment.AppInfo, where GetConfigUpdate reads them later.
            AppCreationSettings appCreationSettings = SendAppCreate();
            if (appCreationSettings == null)
            {
                Logging.LogError("Could not get application settings");
                return new ConfigPolicyDTO { AppStatus = ApplicationStatus.AppSettingsNotFound };
            }

            SensorConfigDTO config = _sensorConfigHelper.GetSensorConfig(_config, serverFeatureConfig.Features, appCreationSettings);

            // update the server after we've sent information about the application
            _threadPool.QueueUserWorkItem(SendServerUpdate);

            return new ConfigPolicyDTO
            {
                Config = config,
                AppCreationSettings = appCreationSettings,
                Policy = mergedPolicy.GetXml(),
                InstrumentationPolicy = mergedPolicy.GetInstrumentationXml(),
                AppStatus = ApplicationStatus.NoError,
                Directories = GetDirectoriesForApp(app.PhysicalPath)
            };

        }

        /// <summary>
        /// Never throws. A missing root and any enumeration exception both produce an empty list,
        /// which means no file analysis is done.
        /// </summary>
        private List<string> GetDirectoriesForApp(string appPhysicalPath)
        {
            // This may fail if the full framework website is running on a network share encoded in the IP address.
            // This is a known bug in .NET: https://github.com/dotnet/aspnetcore/issues/27419
            // This is not an issue for .NET Core websites, so we just log these exceptions as a warning and move on
            try
            {
                if (!_file.DirectoryExists(appPhysicalPath))
                {
                    Logging.LogInfo("Root directory for application was not found/does not exist at:{0}. File analysis will not be performed. This is expected for .NET Core applications.", appPhysicalPath);
                    return new List<string>();
                }
                // The "*" pattern with AllDirectories walks the whole tree below the application
                // path.
                return new List<string>(_file.GetDirectories(appPhysicalPath, "*", SearchOption.AllDirectories));
            }
            catch (Exception e)
            {
                Logging.LogWarning("Error creating list of application directories in {0} for path:{1}. File analysis will not be performed. Error:{2}", nameof(LocalMessageClient), appPhysicalPath, e);
            }

            return new List<string>();
        }

        /// <inheritdoc />
        public void SendAppPoolStatus(string appPoolName, int status)
        {
            // The status is only logged; nothing is sent to the server.
            Logging.LogDebug(() => $"LocalMessageClient: AppPoolStatus for {appPoolName}: {status}");
        }


        /// <inheritdoc />
        public void SendMessage(SensorMessage sensorMessage)
        {
            IRequestServerInfo serverInfo = _clientEnvironment.ServerInfo;
            IRequestApplicationInfo appInfo = _clientEnvironment.AppInfo;

            // Every case uses the ServerInfo and AppInfo read at the top of the method, so
            // identity fields come from one read per message.
            switch (sensorMessage.Type)
            {
                case ProfilerMessageType.Findings:
                    // The pattern match skips a findings message whose payload has the wrong type.
                    // The other cases use direct casts, which throw InvalidCastException on a
                    // mismatched payload.
                    if (sensorMessage.Payload is FindingsMessageDTO payload)
                    {
                        Logging.LogDebug(() => $"{nameof(LocalMessageClient)}: Sending message of type {sensorMessage.Type} with {payload.Findings.Count} findings.");
                        EnqueueFindings(payload, appInfo, serverInfo);
                    }

                    break;
                case ProfilerMessageType.PossibleSecurityControls:
                    PossibleSecurityControlsMessageDTO possibleSecurityControlsPayload = (PossibleSecurityControlsMessageDTO)sensorMessage.Payload;
                    PossibleSecurityControlRequest possiblesecurityControlsRequest = new PossibleSecurityControlRequest(serverInfo, appInfo, possibleSecurityControlsPayload.Controls);
                    Logging.LogDebug(() => $"{nameof(LocalMessageClient)}: Sending message of type {sensorMessage.Type} with {possibleSecurityControlsPayload.Controls.Count} controls");
                    _teamServerCommunication.EnqueueRequest(possiblesecurityControlsRequest);
                    break;
                case ProfilerMessageType.ApplicationActivity:
                    ApplicationActivityDTO payloadActivity = (ApplicationActivityDTO)sensorMessage.Payload;
                    // The payload carries the activity as raw JSON; it is deserialized here so the
                    // request can be built from a typed object.
                    AppActivityRequestJson appActivityRequestJson =
                        JsonUtil.DeserializeObject<AppActivityRequestJson>(payloadActivity.ApplicationActivityRequestJson);
                    AppActivityRequest appActivityRequest = new AppActivityRequest(serverInfo, appInfo, appActivityRequestJson);
                    Logging.LogDebug(() => $"{nameof(LocalMessageClient)}: Sending message of type {sensorMessage.Type} with {appActivityRequestJson.Inventory.RequestCount} requests");
                    _teamServerCommunication.EnqueueRequest(appActivityRequest);
                    break;
                case ProfilerMessageType.ApplicationUpdate:
                    ApplicationUpdateDTO payloadUpdate = (ApplicationUpdateDTO)sensorMessage.Payload;
                    AppUpdateRequest appUpdateRequest = new AppUpdateRequest(serverInfo, appInfo, payloadUpdate.AppUpdate, _agentLanguage);
                    // A null or empty LibraryTags leaves each library's existing tags alone;
                    // otherwise every library in the update gets the app's tags, replacing
                    // whatever it had.
                    if (!string.IsNullOrEmpty(appInfo.LibraryTags))
                    {
                        foreach (LibraryDTM appUpdateRequestAppUpdateLibrary in payloadUpdate.AppUpdate.Libraries)
                        {
                            appUpdateRequestAppUpdateLibrary.Tags = appInfo.LibraryTags;
                        }
                    }
                    Logging.LogDebug(() => $"{nameof(LocalMessageClient)}: Sending message of type {sensorMessage.Type} with {payloadUpdate.AppUpdate.Libraries.Count} libraries");
                    _teamServerCommunication.EnqueueRequest(appUpdateRequest);
                    break;
                case ProfilerMessageType.ObservedRoute:
                    // Route and inventory payloads are stamped with the server and app identity
                    // here, then passed to the team server service instead of the communication
                    // queue.
                    ObservedRouteDTO payloadRouteObserved = (ObservedRouteDTO) sensorMessage.Payload;
                    payloadRouteObserved.ServerHostName = serverInfo.ServerName;
                    payloadRouteObserved.ServerType = serverInfo.ServerType;
                    payloadRouteObserved.ServerPath = serverInfo.ServerPath;
                    payloadRouteObserved.AppName = appInfo.AppName;
                    Logging.LogDebug(() => $"{nameof(LocalMessageClient)}: Sending message of type {sensorMessage.Type}");
                    _teamServerService.EnqueueRouteObserved(payloadRouteObserved, appInfo);
                    break;
                case ProfilerMessageType.AppPoolStatus:
                    // The "as" cast makes a mismatched payload null, and the null-conditional log
                    // below prints empty values instead of throwing.
                    AppPoolStatusMessageDTO payloadAppPoolStatus = sensorMessage.Payload as AppPoolStatusMessageDTO;
                    Logging.LogInfo(() => $"Sensors App Pool [{payloadAppPoolStatus?.AppPoolName}] status: {payloadAppPoolStatus?.Status}");
                    break;
                case ProfilerMessageType.ApplicationInventory:
                    ApplicationInventoryDTO payloadApplicationInventory = (ApplicationInventoryDTO)sensorMessage.Payload;
                    payloadApplicationInventory.ServerHostName = serverInfo.ServerName;
                    payloadApplicationInventory.ServerType = serverInfo.ServerType;
                    payloadApplicationInventory.ServerPath = serverInfo.ServerPath;
                    payloadApplicationInventory.AppName = appInfo.AppName;
                    Logging.LogDebug(() => $"{nameof(LocalMessageClient)}: Sending message of type {sensorMessage.Type}");
                    _teamServerService.EnqueueApplicationInventory(payloadApplicationInventory, appInfo);
                    break;
                // Unknown types are logged and dropped; no request is sent.
                default:
                    Logging.LogWarning($"{nameof(LocalMessageClient)}: unsupported message type - {sensorMessage.Type}");
                    break;
            }
        }

        /// <summary>
        /// A null payload or null findings list does nothing. Otherwise every finding gets the
        /// app's finding tags, replacing any it had, is written to the detailed log, and is queued
        /// as its own trace request.
        /// </summary>
        private void EnqueueFindings(FindingsMessageDTO payload, IRequestApplicationInfo appInfo, IRequestServerInfo serverInfo)
        {
            if (payload?.Findings == null)
            {
                return;
            }

            foreach (FindingDTM finding in payload.Findings)
            {
                finding.Tags = appInfo.FindingTags;
                TraceRequest traceRequest = new TraceRequest(serverInfo, appInfo, finding, _agentLangUtil);
                _detailedFindingLogger.LogFinding(finding);
                _teamServerCommunication.EnqueueRequest(traceRequest);
            }
        }

        /// <summary>
        /// Blocks until the server replies and returns null on any non-success status. On success
        /// the config is also stored on ServerInfo, where GetConfigUpdate and the activity job read
        /// it.
        /// </summary>
        private ServerFeatureConfig SendServerStartup()
        {
            // this sends a sync request and stores the server feature config returned from the TS
            ServerRequest request = new ServerRequest(_clientEnvironment.ServerInfo, _config);
            TeamServerResponse response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
            if (response.Status != ResponseStatus.Success)
            {
                return null;
            }

            // The response is the sever features for the server
            ServerFeatureConfig serverMessages = response.TsObject as ServerFeatureConfig;
            // If TsObject is not a ServerFeatureConfig, the "as" cast yields null, which is stored
            // and returned, and the caller treats that as a failed startup.
            _clientEnvironment.ServerInfo.FeatureConfig = serverMessages;

            return serverMessages;
        }

        /// <summary>
        /// After server startup and app create from the Sensors, it's possible the Sensors will have updated data to send to the TS,
        /// independent of the normal disocvery routine (which happens when user logs in).  
        /// </summary>
        private void SendServerUpdate()
        {
            // The supplemental data is read when the queued work runs, not when it was queued.
            ServerSupplementalData supplementalData = _clientEnvironment.SupplementalData;
            var request = new ServerUpdateRequest(_clientEnvironment.ServerInfo, supplementalData);
            _teamServerCommunication.EnqueueRequest(request);
        }

        /// <summary>
        /// Returns null on a non-success status, an empty body, a rejection by the response
        /// processor, or an exception. On success it returns the CreationSettings the processor has
        /// just written into AppInfo.
        /// </summary>
        private AppCreationSettings SendAppCreate()
        {
            // this should send a sync request and return the file with app settings
            AppCreateRequest request = new AppCreateRequest(_clientEnvironment.ServerInfo, _clientEnvironment.AppInfo);
            TeamServerResponse response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
            if (response.Status != ResponseStatus.Success || string.IsNullOrEmpty(response.ResponseBody))
            {
                return null;
            }
            try
            {
                // On failure the processor supplies errorMessage, which is logged before returning
                // null.
                if (!AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(_clientEnvironment.AppInfo, response, out var errorMessage))
                {
                    Logging.LogError($"{nameof(LocalMessageClient)}: error in AppCreate - " + errorMessage);
                    return null;
                }

                return _clientEnvironment.AppInfo.CreationSettings;
            }
            catch (Exception e)
            {
                Logging.LogError($"Could not deserialize AppCreate response for {_clientEnvironment.AppInfo.AppName}. Error: {e}");
                return null;
            }
        }

        private AgentPolicy GetPolicy()
        {
            // Which policy text is loaded depends on the NetCore flag of the runtime.
            string policyFile = ResourceHelper.GetPolicyContent(_runtimeUtil.NetCore);

            // Build the policy objects.
            AgentPolicyBuilder agentPolicyBuilder = new AgentPolicyBuilder(_file, _sensorsRuntime, _runtimeUtil);
            // Assess rules come from the loaded policy text and protect rules are added after
            // them; Build then produces the policy that GetConfigurationAndPolicyForApp extends
            // with server controls.
            agentPolicyBuilder.AddAssessRules_FromXml(policyFile, true);
            agentPolicyBuilder.AddProtectRules();

            return agentPolicyBuilder.Build();
        }
    }
}
