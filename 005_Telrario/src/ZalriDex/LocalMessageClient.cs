/*
 * Acts as the agent's message client: it answers the sensors' requests for configuration and
 * policy and turns their messages into requests for the team server. At construction a config flag
 * chooses between a real TeamServerCommunication and FakeTeamServerClient, and every later call
 * goes through that one communication object. GetConfigurationAndPolicyForApp sends blocking
 * server-startup and app-create requests. Those requests fill the shared client environment's
 * FeatureConfig and CreationSettings, which GetConfigUpdate later reads. SendMessage and the
 * private helpers enqueue requests without waiting, while startup and app-create wait for a
 * response.
 */
using System;
using DalteNo;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Sensors.Loggers.Assess;
using DalteNo.CommonConfig;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using DalteNo.Policy;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Client;
using NordaRel;
using NordaRel.IP;
using NordaRel.Logs;
using NordaRel.Requests;
using NordaRel.ResponseProcessor;
using Telrario.TeamServer4;



namespace ZalriDex
{
    /// <summary>
    /// Keeps one communication object for its whole lifetime; only _config can be replaced after
    /// construction, through ChangeConfig.
    /// </summary>
    public class LocalMessageClient : IMessageClient, IHandleConfigChange
    {
        private Config _config;
        private readonly LocalClientEnvironment _clientEnvironment;
        private readonly LocalClientBenchmarkLog _benchmarkLog;
        private readonly LocalClientDetailedFindingLog _detailedFindingLog;
        private readonly IFile _file;
        private readonly ILanlaTraRuntime _sensorsRuntime;
        private readonly IThreadPool _threadPool;
        private readonly ITeamServerRequestLog _teamServerLog;
        private readonly ITeamServerCommunication _teamServerCommunication;
        /// <summary>
        /// Exposed so SendServerActivityJob can send its activity through the same communication
        /// object as this client.
        /// </summary>
        public ITeamServerCommunication TeamServerComm => _teamServerCommunication;

        /// <summary>
        /// Either "dotnet-core" or ".NET", chosen once from the runtime; it is passed to the team
        /// server connection and to each app update request.
        /// </summary>
        private string _agentLanguage;

        public LocalMessageClient(
            Config config,
            LocalClientEnvironment clientEnvironment, 
            ITeamServerRequestLog requestLog,
            LocalClientBenchmarkLog benchmarkLog,
            LocalClientDetailedFindingLog detailedFindingLog,
            IFile file,
            ILanlaTraRuntime sensorsRuntime, 
            IThreadPool threadPool)
        {
            _config = config;
            // The handler does nothing, so change events raised by this config object have no
            // effect here; a new config reaches this class only through ChangeConfig.
            _config.ConfigChanged += ConfigOnConfigChanged;
            _clientEnvironment = clientEnvironment;
            _benchmarkLog = benchmarkLog;
            _detailedFindingLog = detailedFindingLog;
            _file = file;
            _sensorsRuntime = sensorsRuntime;
            _threadPool = threadPool;

            _agentLanguage = (RuntimeUtil.IsNetCore() ? "dotnet-core" : ".NET");

            // When the flag is false the fake client is used, and _teamServerLog stays null
            // because requestLog is not kept.
            if (_config.GetBoolValue("agent.dotnet.secret.should_connect", null, null))
            {
                _teamServerLog = requestLog;
                _teamServerCommunication = new TeamServerCommunication(_teamServerLog, new WriteTeamServerConnectionStatusToNormalLog(), config, _agentLanguage);
            }
            else
            {
                _teamServerCommunication = new FakeTeamServerClient(_config);
            }
        }

        private void ConfigOnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // ignore
        }

        /// <summary>
        /// Replaces the config used by later calls and passes it on to the request log only if that
        /// log implements IHandleConfigChange; with the fake client the log is null, the pattern
        /// test fails and nothing is forwarded.
        /// </summary>
        public void ChangeConfig(Config config)
        {
            _config = config;

            if(_teamServerLog is IHandleConfigChange configChange)
            {
                configChange.ChangeConfig(config);
            }
        }

        /// <summary>
        /// Returns full sensor settings only when the version computed from the environment's
        /// server and app config versions is newer than the caller's. Example: a caller at version
        /// 3 with a computed version 4 gets ShouldUpdate true and version 4; with a computed 3 it
        /// gets ShouldUpdate false and its own 3 back. The settings come from the client
        /// environment, not from the app argument.
        /// </summary>
        public SensorConfigUpdateDTO GetConfigUpdate(AppInfo app, int configVersion)
        {
            var serverInfo = _clientEnvironment.ServerInfo;
            var appInfo = _clientEnvironment.AppInfo;

            var newConfigVersion = _config.GetConfigVersion(serverInfo.ConfigVersion, appInfo.ConfigVersion);
            if (newConfigVersion > configVersion)
            {
                Logging.LogAlways(LoggingLevel.INFO,
                    () => $"LocalMessageClient: New Sensor config for {appInfo.AppName}. Config version: {newConfigVersion}");

                // Dereferences FeatureConfig, which SendServerStartup fills and
                // SendServerActivityJob replaces, so this path needs a successful startup request
                // first.
                var appSensorConfig = SensorConfigHelper.GetSensorConfig(_config, serverInfo.FeatureConfig.Features,
                    appInfo.CreationSettings, newConfigVersion);
                
                var updatedSensorConfig = new SensorConfigUpdateDTO
                {
                    ConfigVersion = newConfigVersion,
                    ShouldUpdate = true,
                    UpdatedSettings = new SensorUpdatedSettings
                    {
                        AppCreationSettings = appInfo.CreationSettings,
                        Defend = appSensorConfig.Defend,
                        Values = appSensorConfig.Values
                    }
                };

                return updatedSensorConfig;
            }

            Logging.Log(LoggingLevel.FINE, () => $"LocalMessageClient: Sensor config unchanged for {appInfo.AppName}. Config version: {newConfigVersion}");

            var sensorConfigUpdateDto = new SensorConfigUpdateDTO
            {
                ConfigVersion = configVersion,
                ShouldUpdate = false
            };
            
            return sensorConfigUpdateDto;
        }

        /// <summary>
        /// Runs the app's start-up steps in a fixed order and stops at the first failure with a
        /// status naming that step: build the local policy, get server features, validate the app
        /// info, create the app, then build the sensor config. The server-startup and app-create
        /// steps block until the team server responds; the server update queued at the end does not
        /// hold up the return.
        /// </summary>
        public ConfigPolicyDTO GetConfigurationAndPolicyForApp(AppInfo app, bool netCore)
        {
            Logging.LogInfo($"LocalMessageClient: GetConfig for virtual path: {app.VirtualPath}, serverPath: {app.ServerPath}, site: {app.SiteName}, domain: {app.AppDomainName}");

            // Built before any network call so the server features can then adjust it.
            var policy = GetPolicy(netCore);

            // A null result covers both a failed request and a response object that is not a
            // ServerFeatureConfig.
            var serverFeatureConfig = SendServerStartup();
            if (serverFeatureConfig == null)
            {
                Logging.LogError("Could not get server settings");
                return new ConfigPolicyDTO { AppStatus = ApplicationStatus.HasServerErrorOrNotAuthorized };
            }

            var policyModifiedByServerFeatures = TeamServerRulesHelper.GetPolicyModifiedByServerFeatures(_config, policy, serverFeatureConfig);

            var appInfoValidator = new RequestApplicationInfoValidator();
            // Validation comes after the server startup request, so a server error is reported
            // ahead of an invalid app.
            if (!appInfoValidator.ValidateAndLog(_clientEnvironment.AppInfo))
            {
                return new ConfigPolicyDTO { AppStatus = ApplicationStatus.HasAppValidationError };
            }
 
            var appCreationSettings = SendAppCreate();
            if (appCreationSettings == null)
            {
                Logging.LogError("Could not get application settings");
                return new ConfigPolicyDTO { AppStatus = ApplicationStatus.HasAppCreateError };
            }

            // Passes version 0 for this initial config, whereas GetConfigUpdate passes its
            // computed version.
            var sensorConfig = SensorConfigHelper.GetSensorConfig(_config, serverFeatureConfig.Features, appCreationSettings, 0);
            // Runs on the thread pool, off the caller's thread.
            _threadPool.QueueUserWorkItem(SendServerUpdate);

            return new ConfigPolicyDTO
            {
                Config = sensorConfig,
                AppCreationSettings = appCreationSettings,
                Policy = policyModifiedByServerFeatures.GetXml(),
                AppStatus = ApplicationStatus.Online
            };
        }

        /// <summary>
        /// Only writes a debug log line; nothing is sent to the team server.
        /// </summary>
        public void SendAppPoolStatus(string appPoolName, int status)
        {
            Logging.LogDebug($"LocalMessageClient: AppPoolStatus for {appPoolName}: {status}");
        }

        /// <summary>
        /// Turns one sensor message into team server requests chosen by its type; each request is
        /// queued, not awaited. Findings uses a type test and skips a payload of another type,
        /// while Controls, Activity and App cast directly, so a mismatched payload there throws
        /// InvalidCastException.
        /// </summary>
        public void SendMessage(SensorMessage sensorMessage)
        {
            var serverInfo = _clientEnvironment.ServerInfo;
            var appInfo = _clientEnvironment.AppInfo;

            switch (sensorMessage.Type)
            {
                case ProfilerMessageType.Findings:
                {
                    if (sensorMessage.Payload is FindingsMessageDTO payload)
                    {
                        Logging.Log(LoggingLevel.DEBUG, () => $"LocalMessageClient: Sending message of type {sensorMessage.Type} with {payload.Findings.Count} findings.");

                        EnqueueFindings(payload, appInfo, serverInfo);
                    }

                    break;
                }
                case ProfilerMessageType.Controls:
                {
                    var payload = (PossibleSecurityControlsMessageDTO)sensorMessage.Payload;

                    var possibleSecurityControlRequest = new PossibleSecurityControlRequest(serverInfo, appInfo, payload.Controls);

                    Logging.Log(LoggingLevel.DEBUG, () => $"LocalMessageClient: Sending message of type {sensorMessage.Type} with {payload.Controls.Count} controls");

                    _teamServerCommunication.EnqueueRequest(possibleSecurityControlRequest);
                    break;
                }
                case ProfilerMessageType.Activity:
                {
                    var payload = (ApplicationActivityDTO)sensorMessage.Payload;
                    // The activity arrives as a JSON string and is deserialized into
                    // AppActivityRequestJson before the request is built.
                    var activity = JsonUtil.DeserializeObject<AppActivityRequestJson>(payload.ApplicationActivityRequestJson);
                    var appActivityRequest = new AppActivityRequest(serverInfo, appInfo, activity);

                    Logging.Log(LoggingLevel.DEBUG, () => $"LocalMessageClient: Sending message of type {sensorMessage.Type} with {activity.Inventory.RequestCount} requests");

                    _teamServerCommunication.EnqueueRequest(appActivityRequest);
                    break;
                }
                case ProfilerMessageType.App:
                {
                    var payload = (ApplicationUpdateDTO)sensorMessage.Payload;
                    var appUpdateRequest = new AppUpdateRequest(serverInfo, appInfo, payload.AppUpdate, _agentLanguage);

                    // When the app has library tags, they replace the tags on every library before
                    // the request is queued; with none, the libraries keep the tags they came
                    // with.
                    if (!string.IsNullOrEmpty(appInfo.LibraryTags))
                    {
                        foreach (LibraryDTM library in payload.AppUpdate.Libraries)
                        {
                            library.Tags = appInfo.LibraryTags;
                        }
                    }

                    Logging.Log(LoggingLevel.DEBUG, () => $"LocalMessageClient: Sending message of type {sensorMessage.Type} with {payload.AppUpdate.Libraries.Count} libraries");

                    _teamServerCommunication.EnqueueRequest(appUpdateRequest);
                    break;
                }
                case ProfilerMessageType.AppPoolStatus:
                {
                    // Uses as and ?. so a missing or different payload logs empty values instead
                    // of throwing; this case sends nothing.
                    var payload = sensorMessage.Payload as AppPoolStatusMessageDTO;

                    Logging.LogInfo($"Sensors App Pool [{payload?.AppPoolName}] status: {payload?.Status}");

                    break;
                }
                default:
                    Logging.LogWarning($"LocalMessageClient: unsupported message type - {sensorMessage.Type}");
                    break;
            }
        }

        /// <summary>
        /// Does nothing for a null payload or a null findings list. Each finding gets the app's
        /// finding tags, overwriting any it had, is written to the benchmark and detailed finding
        /// logs, and goes out as its own TraceRequest, so three findings make three queued
        /// requests.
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

                var request = new TraceRequest(serverInfo, appInfo, finding);

                _benchmarkLog.LogFinding(finding);
                _detailedFindingLog.LogFinding(finding);

                _teamServerCommunication.EnqueueRequest(request);
            }
        }

        /// <summary>
        /// Sends the server startup request and waits; on success it stores the returned feature
        /// config on the shared ServerInfo, where GetConfigUpdate and SendServerActivityJob read
        /// it. A non-success status returns null without touching ServerInfo.
        /// </summary>
        private ServerFeatureConfig SendServerStartup()
        {
            var request = new ServerRequest(_clientEnvironment.ServerInfo, _config);
            var response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
            if (response.Status != ResponseStatus.Success)
            {
                return null;
            }

            // The as cast gives null for any other response object; that null is still stored on
            // ServerInfo and returned.
            var config = response.TsObject as ServerFeatureConfig;
            _clientEnvironment.ServerInfo.FeatureConfig = config;
            return config;
        }

        // Fire and forget
        private void SendServerUpdate(object state)
        {
            // The state argument exists to match the thread pool callback shape and is not read.
            var supplementalData = _clientEnvironment.SupplementalData;

            var request = new ServerUpdateRequest(_clientEnvironment.ServerInfo, supplementalData);

            _teamServerCommunication.EnqueueRequest(request);
        }

        /// <summary>
        /// Sends the app create request and waits. A non-success status or an empty body returns
        /// null; otherwise the response processor updates AppInfo and its CreationSettings are
        /// returned. A processor failure or any exception while processing also yields null, logged
        /// with the app name.
        /// </summary>
        private AppCreationSettings SendAppCreate()
        {
            var appCreateRequest = new AppCreateRequest(_clientEnvironment.ServerInfo, _clientEnvironment.AppInfo);
            var response = _teamServerCommunication.SendRequestAndWaitForResponse(appCreateRequest);
            if (response.Status != ResponseStatus.Success || string.IsNullOrEmpty(response.ResponseBody))
            {
                return null;
            }
            
            try
            {
                if (!AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(_clientEnvironment.AppInfo, response, out var error))
                {
                    Logging.LogError($"LocalMessageClient: error in AppCreate - {error}");
                    return null;
                }
                
                return _clientEnvironment.AppInfo.CreationSettings;
            }
            catch (Exception ex)
            {
                Logging.LogError($"Could not deserialize AppCreate response for {_clientEnvironment.AppInfo.AppName}. Error: {ex}");

                return null;
            }
        }

        /// <summary>
        /// Builds the policy fresh on each call: IAST rules from the resource content for the given
        /// runtime, then RASP rules, then Build.
        /// </summary>
        private AgentPolicy GetPolicy(bool netCore)
        {
            var resourcePolicyContent = ResourceHelper.GetPolicyContent(netCore);
            var policyManager = new AgentPolicyBuilder(_file, _sensorsRuntime);
            policyManager.AddIastRules_FromXml(resourcePolicyContent, true);
            policyManager.AddRaspRules();
            return policyManager.Build();
        }
    }
}
