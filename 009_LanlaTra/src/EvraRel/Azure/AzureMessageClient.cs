/*
 * Implements the message client used when the agent runs on Azure App Service and turns sensor
 * messages into requests on a team server connection. The constructor builds a layered
 * configuration, uses it to choose between a live TeamServerCommunication and a
 * FakeTeamServerClient, and starts that connection's background thread.
 * GetConfigurationAndPolicyForApp is the startup path: it builds the policy, registers the server
 * and then the application while waiting for each reply, queues a server update and launches file
 * analysis once. SendMessage and GetConfigUpdate then read the shared AzureEnvironment server and
 * application info and queue requests on the same connection.
 */
namespace EvraRel.Azure
{
    using DalteNo;
    using DalteNo.CommonConfig;
    using DalteNo.CommonConfig.TeamServer;
    using DalteNo.IO;
    using DalteNo.Policy;
    using DalteNo.SensorsMessages;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;
    using DalteNo4.DataStructures;
    using LanlaTra.Client;
    using NordaRel;
    using NordaRel.Request;
    using NordaRel.ResponseProcessor;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Web;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class AzureMessageClient : IMessageClient
    {
        #region IMessageClient implementation

        /// <summary>
        /// The config must be built first because its agent.dotnet.secret.should_connect flag
        /// decides which connection is created. The default server is set before the background
        /// thread starts.
        /// </summary>
        public AzureMessageClient(Config config)
        {
            this._mockServiceConfig = CreateMockServiceConfig();
            // When the flag is false, requests go to FakeTeamServerClient, which is built from the
            // same config, and no live team server connection is created.
            if (_mockServiceConfig.GetBoolValue("agent.dotnet.secret.should_connect"))
            {
                this._teamServerCommunication = new TeamServerCommunication(new AzureTeamServerRequestLog(), new AzureTeamServerConnectionStatus(), config);
            }
            else
            {
                this._teamServerCommunication = new global::Telrario.TeamServer4.FakeTeamServerClient(_mockServiceConfig);
            }

            this._teamServerCommunication.SetDefaultServerIfNull(AzureEnvironment.Instance.ServerInfo);
            //always start the server thread but background thread will just look for stop signal.
            // Background thread will watch for
            // 1) request to send messages
            // 2) stop backgroud thread signal
            // 3) interrupt signal with no messages to send
            this._teamServerCommunication.StartBackgroundThread();
        }

        private static DalteNo.CommonConfig.Config CreateMockServiceConfig()
        {
            // The folder found here goes to InternalCodeConfigProvider; it is null when no
            // location could be found.
            string profilerDllPath = GetProfilerFilePath();

            var environmentWrap = new EnvironmentWrap();
            // priority is
            //  - environment variable
            //  - azure collection source (not used on azure)
            //  - app config collection source
            //  - team server provided config settings
            //  - internal code configuration
            //  - default code configuration
            var providers = new PrioritizedConfigProvider(new List<IConfigProvider>
            {
                new EnvironmentConfigProvider(environmentWrap),
                new LegacyAzureEnvConfigProvider(environmentWrap),
                new AppWebConfigProvider(new ConfigurationManagerWrap()),
                new TeamServerConfigProvider(),
                new InternalCodeConfigProvider(profilerDllPath),
                new DefaultConfigProvider()
            });

            // Every lookup goes through CachingConfigProvider, which sits on top of the
            // prioritized provider list.
            return new DalteNo.CommonConfig.Config(new CachingConfigProvider(new DataStructureFactory(), providers));
        }

        /// <summary>
        /// Returns a folder, not a file. The first source that is set wins, in this order:
        /// COR_PROFILER_PATH (trimmed to its directory), AzureDev_TelrarioProfilerPath (used as
        /// given), the app's bin folder, and last HOME\site\wwwroot\bin. Returns null when none
        /// applies.
        /// </summary>
        private static string GetProfilerFilePath()
        {
            // Locating the profiler DLL is different when standalone vs WebAPI
            // All the options are tried to try to achieve a consistent result for both scenarios
            string path = Environment.GetEnvironmentVariable("COR_PROFILER_PATH");
            if (!string.IsNullOrEmpty(path))
            {
                // The variable names the DLL itself, so only its directory is returned, e.g.
                // D:\p\x.dll gives D:\p.
                return Path.GetDirectoryName(path);
            }

            // Try to locate based on the hosting environment
            // In a WebApp, the DLL will be located in \bin folder relative to the application
            string azureDevSettings = Environment.GetEnvironmentVariable("AzureDev_TelrarioProfilerPath");
            if (!string.IsNullOrEmpty(azureDevSettings))
            {
                // Returned as given, with no directory trimming, so this value must already name a
                // folder.
                return azureDevSettings;
            }

            // Locate in a typical Azure app service install path
            string appPath = HttpRuntime.AppDomainAppPath;
            if (!string.IsNullOrEmpty(appPath))
            {
                return Path.Combine(appPath, "bin");
            }

            // this happens for an API deployment
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HOME_EXPANDED")))
            {
                // Only the presence of HOME_EXPANDED is checked; the path is built from HOME.
                return Path.Combine(Environment.GetEnvironmentVariable("HOME"), @"site\wwwroot\bin");
            }

            Logging.Log(LoggingLevel.ERROR, "Could not determine profiler dll path.");
            return null;
        }

        /// <summary>
        /// Compares the caller's version with one computed from the server's and the application's
        /// current config versions; the app argument is not read. Example: the caller holds 3 and
        /// GetConfigVersion yields 4, so a full update with version 4 is returned; if it yields 3
        /// or less, ShouldUpdate is false and 3 is echoed back.
        /// </summary>
        public SensorConfigUpdateDTO GetConfigUpdate(AppInfo app, int configVersion)
        {
            IRequestServerInfo serverInfo = AzureEnvironment.Instance.ServerInfo;
            IRequestApplicationInfo applicationInfo = AzureEnvironment.Instance.AppInfo;
            int updatedConfigVersion = _mockServiceConfig.GetConfigVersion(serverInfo.ConfigVersion, applicationInfo.ConfigVersion);
            if (updatedConfigVersion > configVersion)
            {
                Logging.LogAlways(LoggingLevel.INFO, () => string.Format(CultureInfo.CurrentCulture, "AzureClient: New Sensor config for {0}. Config version: {1}", applicationInfo.AppName, updatedConfigVersion));
                // Reads serverInfo.FeatureConfig, which SendServerStartup and the server activity
                // job store.
                SensorConfigDTO values = NordaRel.SensorConfigHelper.GetSensorConfig(_mockServiceConfig, serverInfo.FeatureConfig.Features, applicationInfo.CreationSettings, updatedConfigVersion);
                return new SensorConfigUpdateDTO()
                {
                    ConfigVersion = updatedConfigVersion,
                    ShouldUpdate = true,
                    UpdatedSettings = new SensorUpdatedSettings
                    {
                        AppCreationSettings = applicationInfo.CreationSettings,
                        Defend = values.Defend,
                        Values = values.Values
                    },
                };

            }
            else
            {
                Logging.Log(LoggingLevel.TRACE, () => string.Format(CultureInfo.CurrentCulture, "AzureClient: Sensor config unchanged for {0}. Config version: {1}", applicationInfo.AppName, updatedConfigVersion));
                return new SensorConfigUpdateDTO()
                {
                    ConfigVersion = configVersion,
                    ShouldUpdate = false
                };
            }
        }

        /// <summary>
        /// Order matters. Server registration must succeed before its features can adjust the
        /// policy, and app creation must succeed before the agent config can be built from its
        /// settings. Each failure returns its own status with no policy or config.
        /// </summary>
        public ConfigPolicyDTO GetConfigurationAndPolicyForApp(AppInfo app)
        {
            Logging.LogInfo(string.Format(CultureInfo.InvariantCulture, "AzureClient: GetConfig for virtual path: {0}, serverPath: {1}, site: {2}, domain: {3}",
                                          app.VirtualPath, app.ServerPath, app.SiteName, app.AppDomainName));

            //going to pull from TS but if that fails then default will be returned
            var policyagent = GetPolicy();

            //send the server type data and wait for a response
            var serverFeatures = SendServerStartup();
            if (serverFeatures == null)
            {
                Logging.LogError("Could not get server settings");
                return new ConfigPolicyDTO() { AppStatus = ApplicationStatus.FailedServerRegistration };
            }

            //evaluate if the policy needs to take into consideration anything in the server features response
            //right now, just query-params which is not in policy
            var policy = TeamServerRulesHelper.GetPolicyModifiedByServerFeatures(_mockServiceConfig, policyagent, serverFeatures);

            //next steps will block all requests and modify the first-one to add application name in on a sucessful response
            var appCreationSettings = SendAppCreate();
            if (appCreationSettings == null)
            {
                Logging.LogError("Could not get application settings");
                return new ConfigPolicyDTO() { AppStatus = ApplicationStatus.Invalid };
            }

            // Passes version 0 here, while GetConfigUpdate passes its computed version.
            SensorConfigDTO agentConfiguration = NordaRel.SensorConfigHelper.GetSensorConfig(_mockServiceConfig, serverFeatures.Features, appCreationSettings, 0);

            //now we can switch back to async and let these be sent in the background
            //arguments are passed into the callback here in queue user work item and will be cast in side SendServerUpdate
            ThreadPool.QueueUserWorkItem(SendServerUpdate);

            //this way we only do this once
            if (!_alreadyRanFileAnalysis)
            {
                // A call that returned early above leaves the flag unset, so the analysis is still
                // tried on a later call. appName and findingTags come from the shared environment;
                // the other values come from the argument.
                IRequestApplicationInfo appInfo = AzureEnvironment.Instance.AppInfo;
                AzureFileAnalysisWrapper.RunStaticAnalysis(app.ServerPath, app.VirtualPath, app.PhysicalPath, app.SiteName,
                                                           app.AppDomainName, appInfo.AppName, appInfo.FindingTags);
                _alreadyRanFileAnalysis = true;
            }
            
            // The policy is handed back serialized as XML.
            return new ConfigPolicyDTO
            {
                Config = agentConfiguration,
                AppCreationSettings = appCreationSettings,
                Policy = policy.GetXml(),
                AppStatus = ApplicationStatus.Valid,
            };
        }

        /// <summary>
        /// Only logs the status; nothing is sent to the team server.
        /// </summary>
        public void SendAppPoolStatus(string appPoolName, int status)
        {
            Logging.LogDebug(string.Format(CultureInfo.CurrentCulture, "AzureClient: AppPoolStatus for {0}: {1}", appPoolName, status));
        }

        /// <summary>
        /// Each supported type becomes one or more requests queued for the background thread;
        /// nothing here waits for a response.
        /// </summary>
        public void SendMessage(SensorMessage sensorMessage)
        {
            Logging.LogDebug(string.Format(CultureInfo.CurrentCulture, "AzureClient: Sending message of type {0}",  sensorMessage.Type));

            IRequestServerInfo serverInfo = AzureEnvironment.Instance.ServerInfo;
            IRequestApplicationInfo applicationInfo = AzureEnvironment.Instance.AppInfo;

            switch (sensorMessage.Type)
            {
                case ProfilerMessageType.Finding:
                    var findingDtm = sensorMessage.Payload as FindingsMessageDTO;
                    // A payload of another type, or one with no findings, sends nothing.
                    if (findingDtm?.Findings == null)
                    {
                        return;
                    }

                    foreach (Finding.FindingDTM finding in findingDtm.Findings)
                    {
                        // The application's tags replace any tags the finding already had. Each
                        // finding becomes its own TraceRequest, so three findings queue three
                        // requests.
                        finding.Tags = applicationInfo.FindingTags;

                        var traceRequest = new TraceRequest(serverInfo, applicationInfo, finding);
                        _teamServerCommunication.EnqueueRequest(traceRequest);
                    }

                    break;
                case ProfilerMessageType.PossibleSecurityControls:
                    // The direct casts in this and the following cases expect the payload type
                    // that matches the message type; a mismatch throws InvalidCastException to the
                    // caller.
                    var possibleSecurityControlsMessage = (PossibleSecurityControlsMessageDTO)sensorMessage.Payload;

                    var pscRequest = new PossibleSecurityControlRequest(serverInfo, applicationInfo, possibleSecurityControlsMessage.Controls);
                    _teamServerCommunication.EnqueueRequest(pscRequest);

                    break;
                case ProfilerMessageType.ApplicationActivity:
                    // The payload carries the activity as JSON text, which is deserialized before
                    // it is wrapped in a request.
                    var appActivityReq = JsonUtil.DeserializeObject<AppActivityRequestJson>(
                      ((ApplicationActivityDTO)sensorMessage.Payload).ApplicationActivityRequestJson);
                    var appActivityRequest = new AppActivityRequest(serverInfo, applicationInfo, appActivityReq);
                    _teamServerCommunication.EnqueueRequest(appActivityRequest);

                    break;
                case ProfilerMessageType.ApplicationUpdate:
                    var appUpdatePayload = (ApplicationUpdateDTO)sensorMessage.Payload;
                    var appUpdateRequest = new AppUpdateRequest(serverInfo, applicationInfo, appUpdatePayload.AppUpdate);
                    _teamServerCommunication.EnqueueRequest(appUpdateRequest);
                    break;
                case ProfilerMessageType.AppPoolStatusMessage:
                    var payload = sensorMessage.Payload as AppPoolStatusMessageDTO;
                    // Like SendAppPoolStatus, this is only logged; the null-conditional reads
                    // allow a missing payload.
                    Logging.LogInfo($"Sensors App Pool [{payload?.AppPoolName}] status: {payload?.Status}");
                    break;
                default:
                    // Unsupported types are logged and dropped.
                    Logging.LogWarning(string.Format( CultureInfo.InvariantCulture, "AzureMessageClient: unsupported message type - {0}", sensorMessage.Type));
                    break;
            }
        }

        #endregion IMessageClient implementation

        #region public members

        /// <summary>
        /// Gets TeamServer communication
        /// </summary>
        public ITeamServerCommunication TeamServerComm
        {
            get
            {
                // SendServerActivityJob also uses this connection to send its server activity.
                return this._teamServerCommunication;
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Waits for the team server's reply. On success the feature config is also stored on the
        /// shared ServerInfo, where GetConfigUpdate and the activity job read it.
        /// </summary>
        private ServerFeatureConfig SendServerStartup()
        {
            // add a server request to the queue that is a higher priority
            var request = new ServerRequest(AzureEnvironment.Instance.ServerInfo, _mockServiceConfig);
            TeamServerResponse response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
            if (response.Status != ResponseStatus.Success)
            {
                return null;
            }

            // If the response object is not a ServerFeatureConfig, null is stored and returned,
            // and the caller treats null as a failed registration.
            var serverFeatureConfig = response.TsObject as ServerFeatureConfig;
            AzureEnvironment.Instance.ServerInfo.FeatureConfig = serverFeatureConfig;
            return serverFeatureConfig;
        }

        private void SendServerUpdate(Object state)
        {
            // Runs on a thread-pool thread; state is not read.
            var serverSupplementalData = AzureServerSupplementalData.Create();
            
            var request = new ServerUpdateRequest(AzureEnvironment.Instance.ServerInfo, serverSupplementalData);
            _teamServerCommunication.EnqueueRequest(request);
        }

        /// <summary>
        /// Waits for the reply. A failed status, an empty body or a response the processor rejects
        /// all yield null. On success the processor has updated the shared application info, and
        /// its CreationSettings are returned.
        /// </summary>
        private AppCreationSettings SendAppCreate()
        {
            IRequestApplicationInfo applicationInfo = AzureEnvironment.Instance.AppInfo;
            var request = new AppCreateRequest(AzureEnvironment.Instance.ServerInfo, applicationInfo);
            TeamServerResponse response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
            if (response.Status != ResponseStatus.Success || string.IsNullOrEmpty(response.ResponseBody))
            {
                return null;
            }

            string errorMessage;
            if (!AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(applicationInfo, response, out errorMessage))
            {
                return null;
            }

            return applicationInfo.CreationSettings;
        }

        /// <summary>
        /// Builds the policy from the policy content resource: first its IAST rules from XML, then
        /// the RASP rules.
        /// </summary>
        private static AgentPolicy GetPolicy()
        {
            var contentFromTeamserver = ResourceHelper.GetPolicyContent(ObfuscationUtil.CreateKey);
            var builder = new AgentPolicyBuilder(new FileWrap());
            builder.AddIastRules_FromXml(contentFromTeamserver, true);
            builder.AddRaspRules();
            return builder.Build();
        }
        #endregion private methods

        #region private members

        /// <summary>
        /// Layered configuration built in the constructor; it decides which connection is used and
        /// feeds config versions and sensor config.
        /// </summary>
        private DalteNo.CommonConfig.Config _mockServiceConfig;

        /// <summary>
        /// Stores TeamServer communication class
        /// </summary>
        private ITeamServerCommunication _teamServerCommunication;

        /// <summary>
        /// Set once file analysis has been launched, so later calls on this instance skip it.
        /// </summary>
        private bool _alreadyRanFileAnalysis;
        #endregion private members
    }
}
