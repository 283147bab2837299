/*
 * Turns agent requests and sensor messages into team server requests, or only logs them. The
 * constructor picks a live connection or a fake client from a config flag.
 * GetConfigurationAndPolicyForApp first builds the policy. It then waits on server startup, which
 * stores the feature config on the shared ServerInfo, and on app create, which fills AppInfo. Next
 * it builds the sensor config and queues a server update in the background. GetConfigUpdate later
 * reads those shared ServerInfo and AppInfo values to decide whether the sensor needs new
 * settings.
 */
using System.Threading;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.IO;
using DalteNo.Policy;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using NordaRel.Exception;
using NordaRel.IP;
using NordaRel.Request;
using NordaRel.ResponseProcessor;
using Telrario.TeamServer4;
using Newtonsoft.Json;

namespace NordaRel.LocalClient
{
    public class LocalMessageClient : IMessageClient, IHandleConfigChange
    {
        /// <summary>
        /// Exposes the same channel to SendServerActivityJob, which casts MessageClient.Instance to
        /// this class to send its polling requests.
        /// </summary>
        public ITeamServerCommunication TeamServerComm { get { return _teamServerCommunication; } }

        private Config _config;
        private readonly LocalClientEnvironment _clientEnvironment;
        private ITeamServerCommunication _teamServerCommunication;
        /// <summary>
        /// Only created when a real connection is made, so it stays null with the fake client;
        /// ChangeConfig checks for that null.
        /// </summary>
        private WriteTeamServerRequestLogToNormalLog _teamServerLog;

        public LocalMessageClient(Config config, LocalClientEnvironment clientEnvironment) {
            _config = config;
            // we take the environment here as a dependency to make it easier to unit test.  Since it's static
            // we don't want to depend on it directly in the code
            _clientEnvironment = clientEnvironment;

            // When the flag is false, no request log is created and every request goes to
            // FakeTeamServerClient instead of the network.
            if (_config.GetBoolValue("agent.dotnet.secret.should_connect", null, null)) {
                _teamServerLog = new WriteTeamServerRequestLogToNormalLog(_config);
                _teamServerCommunication = new TeamServerCommunication(_teamServerLog,
                    new WriteTeamServerConnectionStatusToNormalLog(), config);
            } else {
                _teamServerCommunication = new FakeTeamServerClient(_config);
            }
        }

        /// <summary>
        /// Replaces the config used by later calls here; besides that, only the request log, when
        /// present, is handed the new config.
        /// </summary>
        public void ChangeConfig(Config config) {
            _config = config;
            if (_teamServerLog != null) {
                _teamServerLog.ChangeConfig(config);
            }
        }

        public SensorConfigUpdateDTO GetConfigUpdate(AppInfo app, int configVersion) {
            var serverInfo = _clientEnvironment.ServerInfo;
            var appInfo = _clientEnvironment.AppInfo;
            // The latest version is derived from the server's and the app's config versions, and
            // the caller's version is compared against it.
            int latestConfigVersion = _config.GetConfigVersion(serverInfo.ConfigVersion, appInfo.ConfigVersion);

            // Strictly greater only: if the caller holds 3 and the latest is 4, a full update with
            // version 4 is returned. If the caller already holds 4 (or more), the unchanged reply
            // below is returned.
            if (latestConfigVersion > configVersion) {
                Logging.LogAlways(LoggingLevel.Debug, () =>
                    string.Format("LocalMessageClient: New Sensor config for {0}. Config version: {1}",
                        appInfo.AppName, latestConfigVersion));

                // Reads the feature config that server startup stored on ServerInfo, so that must
                // have succeeded before this path runs.
                var sensorConfig = SensorConfigHelper.GetSensorConfig(_config,
                    serverInfo.FeatureConfig.Features,
                    appInfo.CreationSettings,
                    latestConfigVersion);

                var sensorConfigUpdateDTO = new SensorConfigUpdateDTO
                {
                    ConfigVersion = latestConfigVersion,
                    ShouldUpdate = true,
                    UpdatedSettings = new SensorUpdatedSettings()
                    {
                        AppCreationSettings = appInfo.CreationSettings,
                        Defend = sensorConfig.Defend,
                        Values = sensorConfig.Values
                    }
                };

                return sensorConfigUpdateDTO;
            }

            Logging.Log(LoggingLevel.Info, () =>
                string.Format("LocalMessageClient: Sensor config unchanged for {0}. Config version: {1}",
                    appInfo.AppName, latestConfigVersion));

            // The unchanged reply echoes the caller's own version and carries no settings.
            return new SensorConfigUpdateDTO
            {
                ConfigVersion = configVersion,
                ShouldUpdate = false
            };
        }

        /// <summary>
        /// Create our agent policy, send server startup and get features config, get app create settings.  If
        /// any of those fail we set app status in the agent accordingly.  We have to send these at the same time
        /// because we don't have the ability to send the app create request without the agent policy
        /// </summary>
        public ConfigPolicyDTO GetConfigurationAndPolicyForApp(AppInfo app) {
            // do not log app name - we don't know it now
            Logging.LogInfo("LocalMessageClient: GetConfig for virtual path: " + app.VirtualPath +
                            ", serverPath: " + app.ServerPath + ", site: " + app.SiteName +
                            ", domain: " +
                            app.AppDomainName);
            
            // We need to construct our policy prior to sending server startup because the policy affects
            // the ability to receive features.  Basically IAST aspects that we might have in policy so that
            // TS doesn't return features that aren't supported (like Keystore on .NET Core)
            var policy = GetPolicy();

            // Blocks until the team server answers; null means startup failed, which is reported
            // as ServerError.
            var response = SendServerStartup();
            if (response == null) {
                Logging.LogError("Could not get server settings");
                return new ConfigPolicyDTO {AppStatus = ApplicationStatus.ServerError};
            }

            // The policy sent back is the local one adjusted by the features the server just
            // returned.
            var policyModified = TeamServerRulesHelper.GetPolicyModifiedByServerFeatures(_config, policy, response);

            var appCreationSettings = SendAppCreate();
            // Reported as AppError, separate from ServerError, so the returned status shows which
            // of the two calls failed.
            if (appCreationSettings == null) {
                Logging.LogError("Could not get application settings");
                return new ConfigPolicyDTO {AppStatus = ApplicationStatus.AppError};
            }


            // Version 0 marks the first config, so any later config version above it makes
            // GetConfigUpdate return an update.
            var sensorConfig = SensorConfigHelper.GetSensorConfig(_config,
                response.Features, appCreationSettings, 0);

            // Only enqueues the server update on a pool thread, so this method returns without
            // waiting for it.
            ThreadPool.QueueUserWorkItem(SendServerUpdate);

            var configPolicy = new ConfigPolicyDTO
            {
                Config = sensorConfig,
                AppCreationSettings = appCreationSettings,
                Policy = policyModified.GetXml(),
                AppStatus = ApplicationStatus.Activated
            };
            return configPolicy;
        }

        public void SendAppPoolStatus(string appPoolName, int status) {
            // Nothing is sent to the team server for app pool status; it is only logged.
            Logging.LogDebug(string.Format("LocalMessageClient: AppPoolStatus for {0}: {1}", appPoolName, status));
        }

        public void SendMessage(SensorMessage sensorMessage) {
            Logging.LogDebug(string.Format("LocalMessageClient: Sending message of type {0}",
                sensorMessage.Type));
            var serverInfo = _clientEnvironment.ServerInfo;
            var appInfo = _clientEnvironment.AppInfo;

            // Each finding is stamped with the app's finding tags and sent as its own trace
            // request. A missing payload or findings list is dropped silently, as is a payload of
            // another type, because of the as cast.
            if (sensorMessage.Type == ProfilerMessageType.Findings) {
                var findingsMessageDTO = sensorMessage.Payload as FindingsMessageDTO;
                if (findingsMessageDTO?.Findings == null) {
                    return;
                }

                foreach (var finding in findingsMessageDTO.Findings) {
                    finding.Tags = appInfo.FindingTags;

                    var traceRequest = new TraceRequest(serverInfo, appInfo, finding);
                    _teamServerCommunication.EnqueueRequest(traceRequest);
                }
            } else if (sensorMessage.Type == ProfilerMessageType.PossibleSecurityControls) {
                // This and the following branches use direct casts, so a payload of the wrong type
                // throws InvalidCastException rather than being skipped.
                var possibleControlsMessageDTO = (PossibleSecurityControlsMessageDTO)sensorMessage.Payload;
                var possibleSecurityControlRequest = new PossibleSecurityControlRequest(serverInfo,
                    appInfo,
                    possibleControlsMessageDTO.Controls);

                _teamServerCommunication.EnqueueRequest(possibleSecurityControlRequest);
            } else if (sensorMessage.Type == ProfilerMessageType.AppActivity) {
                // The activity payload carries a JSON string, which is deserialized before it is
                // wrapped in a request.
                var appActivityMessageDTO = ((ApplicationActivityDTO)sensorMessage.Payload).ApplicationActivityRequestJson;
                var appActivityRequestJson =
                    JsonUtil.DeserializeObject<AppActivityRequestJson>(appActivityMessageDTO);
                var appActivityRequest = new AppActivityRequest(serverInfo, appInfo, appActivityRequestJson);
                _teamServerCommunication.EnqueueRequest(appActivityRequest);
            } else if (sensorMessage.Type == ProfilerMessageType.UpdateApplication) {
                var applicationUpdateDTO = (ApplicationUpdateDTO)sensorMessage.Payload;
                var appUpdateRequest = new AppUpdateRequest(serverInfo, appInfo, applicationUpdateDTO.AppUpdate);
                _teamServerCommunication.EnqueueRequest(appUpdateRequest);
            } else if (sensorMessage.Type == ProfilerMessageType.AppPoolStatus) {
                var appPoolStatusMessageDTO = sensorMessage.Payload as AppPoolStatusMessageDTO;
                // Null-conditional access keeps a missing or mistyped payload from throwing; the
                // values just log as empty.
                Logging.LogInfo($"Sensors App Pool [{appPoolStatusMessageDTO?.AppPoolName}] status: {appPoolStatusMessageDTO?.Status}");
            } else {
                // Unknown types are logged and dropped, never sent.
                Logging.LogWarning(string.Format("LocalMessageClient: unsupported message type - {0}",
                    sensorMessage.Type));
            }
        }

        /// <summary>
        /// Synchronous startup call. On success the feature config is stored on the shared
        /// ServerInfo, where GetConfigUpdate and SendServerActivityJob read it. A response object
        /// of another type becomes null, which the caller treats as ServerError.
        /// </summary>
        private ServerFeatureConfig SendServerStartup() {
            var request = new ServerRequest(_clientEnvironment.ServerInfo, _config);
            var response = _teamServerCommunication.SendRequestAndWaitForResponse(request);

            if (response.Status != ResponseStatus.Success) {
                return null;
            }

            var serverFeatureConfig = response.TsObject as ServerFeatureConfig;
            _clientEnvironment.ServerInfo.FeatureConfig = serverFeatureConfig;

            return serverFeatureConfig;
        }

        /// <summary>
        /// Takes an object argument to match the thread pool callback; the argument is not used.
        /// </summary>
        private void SendServerUpdate(object state) {
            var serverSupplementalData = _clientEnvironment.SupplementalData;
            var serverUpdateRequest = new ServerUpdateRequest(_clientEnvironment.ServerInfo,
                serverSupplementalData);

            _teamServerCommunication.EnqueueRequest(serverUpdateRequest);
        }

        private AppCreationSettings SendAppCreate() {
            var request = new AppCreateRequest(_clientEnvironment.ServerInfo, _clientEnvironment.AppInfo);
            var response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
            // Both a success status and a non-empty body are required before the body is
            // processed.
            if (response.Status != ResponseStatus.Success || string.IsNullOrEmpty(response.ResponseBody)) {
                return null;
            }
            
            try {
                // The processor updates AppInfo in place, so on success the settings are read back
                // from AppInfo rather than from the response.
                if (AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(
                    _clientEnvironment.AppInfo,
                    response,
                    out var error)) {
                    return _clientEnvironment.AppInfo.CreationSettings;
                }

                Logging.LogError($"LocalMessageClient: error in AppCreate - {error}");
                return null;
            } catch (System.Exception ex) {
                Logging.LogError(string.Format("Could not deserialize AppCreate response for {0}. Error: {1}",
                    _clientEnvironment.AppInfo.AppName, ex));
                return null;
            }
        }

        /// <summary>
        /// Static and independent of the team server, so it can run before server startup. It adds
        /// IAST rules from the policy XML resource, then RASP rules, and builds the result.
        /// </summary>
        private static AgentPolicy GetPolicy() {
            var policyXml = ResourceHelper.GetPolicyContent(ObfuscationUtil.CreateKey);
            var policyBuilder = new AgentPolicyBuilder(new FileWrap());
            policyBuilder.AddIastRules_FromXml(policyXml, true);
            policyBuilder.AddRaspRules();
            return policyBuilder.Build();
        }
    }
}
