/*
 * Command-line utility whose first argument selects a mode. ProfilerStatus writes a timestamped
 * status line to CurrentStatus.txt. ServerStartup loads configuration, registers the server with
 * TeamServer, and writes the profiler configuration XML to a file. FileAnalysis registers the
 * server and the application, runs file analysis over the site's application paths, and sends the
 * findings and the technology inventory. Both registering modes call logging setup, then config
 * setup, then logging setup again, then the server-startup request. The process exit code is taken
 * from whether the chosen mode returned a non-empty string.
 */
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Providers;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Utilities;
using ZalriDex;
using NordaRel;
using NordaRel.Requests;
using NordaRel.ResponseProcessor;
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer4;
using GalveLor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SelmeVo.DataStructures;
using LanlaTra.Utilities;

namespace DalvaRia
{
    public class Program
    {
        /// <summary>
        /// Arguments are positional: ProfilerStatus reads args[1], and ServerStartup reads
        /// args[1..3] as output file, server path and CLR version.
        /// </summary>
        static void Main(string[] args)
        {
            string result = "";
            if (args.Length > 0)
            {
                switch (args[0])
                {
                    case "ProfilerStatus":
                        {
                            RecordProfilerStatus(args[1]);
                            break;
                        }
                    case "ServerStartup":
                        {
                            string fileName = args[1];
                            string serverPath = args[2];
                            string clrVersion = args[3];
                            result = InitializeAndGetConfig(fileName, serverPath, clrVersion);
                            break;
                        }
                    case "FileAnalysis":
                        {
                            result = StartFileAnalysis(args);
                            break;
                        }
                }
            }

            // Exit code 0 means a non-empty result. For example, a FileAnalysis validation failure
            // returns a message and exits 0, while a null server feature config yields an empty
            // string and exits 500. ProfilerStatus never sets result.
            if (!string.IsNullOrEmpty(result))
            {
                Environment.Exit(0);
            }
            else
            {
                Environment.Exit(500);
            }
        }

        private static void RecordProfilerStatus(string status)
        {
            // Local time and status are joined by a comma, and the file in the working directory
            // is overwritten on each call.
            string statusMsg = string.Format("{0},{1}", DateTime.Now, status);
            File.WriteAllText("CurrentStatus.txt", statusMsg, System.Text.Encoding.UTF8);
        }

        private static string InitializeAndGetConfig(string fileName, string serverPath, string clrVersion)
        {
            // Logging is set up first without config at the default level, so config loading can
            // log. The second call then applies agent.logger.level from the loaded config.
            InitializeLogging("Telrario.AzureUtility.InitializeAndGetConfig", null);
            Config config = InitializeConfig();
            InitializeLogging("Telrario.AzureUtility.InitializeAndGetConfig", config);
            IRequestServerInfo serverInfo = InitializeServerInfo(config, serverPath, clrVersion);
            ITeamServerCommunication teamServer = InitializeTeamServerCommunication(config);
            ServerFeatureConfig serverFeatureConfig = SendServerStartup(serverInfo, teamServer, config);

            // When startup fails, the output file is not written and the empty result makes Main
            // exit with 500.
            if (serverFeatureConfig == null)
            {
                return string.Empty;
            }

            // The log level is read again with the server's features passed in, after the local
            // level was set above.
            Logging.SetLogLevel(config.GetStringValue("agent.logger.level", serverFeatureConfig.Features));

            // A case-insensitive match on "CoreCLR" selects the .NET Core policy; for example,
            // "coreclr" gives true and "CLR4" gives false.
            DalteNo.Policy.AgentPolicy policy = GetPolicy(string.Compare(clrVersion, "CoreCLR", StringComparison.OrdinalIgnoreCase) == 0);
            DalteNo.Policy.AgentPolicy policyAfterConfig = DalteNo.Policy.TeamServerRulesHelper.GetPolicyModifiedByServerFeatures(config, policy, serverFeatureConfig);

            // The profiler file is the instrumentation XML immediately followed by the TeamServer
            // config XML. It is written as UTF-16 and returned, so Main sees a non-empty result.
            string configData = policyAfterConfig.GetInstrumentationXml() + DalteNo.SensorsMessages.ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(serverFeatureConfig);

            File.WriteAllText(fileName, configData, System.Text.Encoding.Unicode);
            Logging.LogInfo("Success");
            return configData;
        }

        private static DalteNo.Policy.AgentPolicy GetPolicy(bool isDotnetCore)
        {
            var policy = NordaRel.IP.ResourceHelper.GetPolicyContent(isDotnetCore);

            // IntPtr use is tied to the full framework: true only when not running .NET Core.
            bool useIntPtr = !isDotnetCore;

            var builder = new DalteNo.Policy.AgentPolicyBuilder(new FileWrap(), new LanlaTraRuntime(false, useIntPtr, isDotnetCore, new Version(), "?"));
            builder.AddAssessRules_FromXml(policy, true);
            builder.AddProtectRules();
            return builder.Build();
        }

        private static Config InitializeConfig()
        {
            EnvironmentWrap environmentWrap = new EnvironmentWrap();
            FileWrap fileWrap = new FileWrap();
            FileWatcherWrap fileWatcherWrap = new FileWatcherWrap();
            // Providers are handed to PrioritizedConfigProvider in this order, from environment
            // variables first down to built-in defaults last.
            var configProvider = new PrioritizedConfigProvider(new List<IConfigProvider>
            {
                new EnvironmentConfigProvider(environmentWrap),
                new FileConfigProvider(TelrarioDirectories.GetDataDirectoryForSensors(environmentWrap), fileWrap, environmentWrap, fileWatcherWrap, new DebounceFactory(), 2000),
                new LegacyAzureEnvConfigProvider(environmentWrap),
                new AppWebConfigProvider(new ConfigurationManagerWrap()),
                new InternalCodeConfigProvider(TelrarioDirectories.GetInstallDirectorySensors(), null),
                new DefaultConfigProvider()
            });
            // The provider chain is wrapped in a cache and installed as the global Config, and
            // that same instance is returned.
            Config.Initialize(new CachingConfigProvider(new DataStructureFactory(), configProvider));
            return (Config)Config.Instance;
        }

        private static IRequestServerInfo InitializeServerInfo(Config config, string serverPath, string clrVersion)
        {
            var isDotnetCore = string.Compare(clrVersion, "CoreCLR", StringComparison.OrdinalIgnoreCase) == 0;
            IRequestServerInfo serverInfo;
            string serverInfoExePath = serverPath;

            // If the server executable exists, its full name with the correct on-disk casing is
            // used; otherwise the argument is passed through unchanged.
            FileInfo serverFile = new FileInfo(serverPath);
            if (serverFile.Exists)
            {
                serverInfoExePath = PathUtil.GetFullNameWithCorrectCase(serverFile);
            }

            // Selection order is CoreCLR first, then the container flag, and otherwise Azure App
            // Service. A failed Azure check only logs a warning.
            if (isDotnetCore)
            {
                serverInfo = new NetCoreServerInfo(config, new EnvironmentWrap(), serverInfoExePath);
            }
            else if (config.GetBoolValue("agent.dotnet.container"))
            {
                serverInfo = new IISContainerServerInfo(config, new EnvironmentWrap(), new DalteNo.Wrappers.RegistryWrap(), serverInfoExePath);
            }
            else
            {
                if (!RuntimeUtil.IsAzureEnvironment())
                {
                    Logging.LogWarning("Could not detect Azure environment but defaulting to it");
                }

                serverInfo = new AzureAppServiceServerInfo(config, new EnvironmentWrap());
            }
            return serverInfo;
        }

        private static ITeamServerCommunication InitializeTeamServerCommunication(Config config)
        {
            ITeamServerCommunication teamServer;

            // When agent.dotnet.secret.should_connect is false, a fake client is used, so the rest
            // of the flow runs without contacting TeamServer.
            if (config.GetBoolValue("agent.dotnet.secret.should_connect"))
            {
                // The platform label comes from RuntimeUtil.IsNetCore() for this process, not from
                // the clrVersion argument.
                teamServer = new TeamServerCommunication(
                    new WriteTeamServerRequestLogToNormalLog(config),
                    new WriteTeamServerConnectionStatusToNormalLog(),
                    config,
                    (RuntimeUtil.IsNetCore() ? "dotnet-core" : ".NET"));
            }
            else
            {
                teamServer = new NordaRel.FakeTeamServerClient(null);
            }
            return teamServer;
        }

        private static void InitializeLogging(string logName, Config config)
        {
            // A null config, as in the first setup call, or a missing key falls back to "info".
            string configLevel = config?.GetStringValue("agent.logger.level"); 

            if (configLevel == null)
            {
                configLevel = "info";
            }

            LoggingLevel logLevel = Logging.ParseLogLevel(configLevel);

            // Only the first call initializes logging and records the command line; later calls
            // change the level only when it differs.
            if (!Logging.IsInitialized)
            {
                Logging.Initialize(logName, logLevel, TelrarioDirectories.DefaultLogDirectory, config);
                Logging.LogAlways(LoggingLevel.Info, "AzureUtility called with command line - {0}", Environment.CommandLine);
            }
            else if(Logging.LogLevel != logLevel)
            {
                Logging.SetLogLevel(configLevel);
            }
        }

        private static ServerFeatureConfig SendServerStartup(IRequestServerInfo serverInfo, ITeamServerCommunication teamServerComm, Config config)
        {
            ServerRequest serverRequest = new ServerRequest(serverInfo, config);
            // This blocks until TeamServer answers, so startup time depends on the round trip.
            TeamServerResponse serverResponse = teamServerComm.SendRequestAndWaitForResponse(serverRequest);

            // Any response that is not a success carrying a server object yields null, which callers
            // turn into an empty result and exit code 500.
            if (serverResponse.Status != ResponseStatus.Success)
            {
                return null;
            }

            return serverResponse.TsObject as ServerFeatureConfig;
        }

        private static string StartFileAnalysis(string[] args)
        {
            InitializeLogging("Telrario.AzureUtility.StartFileAnalysis", null);
            Config config = InitializeConfig();
            InitializeLogging("Telrario.AzureUtility.StartFileAnalysis", config);

            // Exactly eight arguments are required: the mode plus seven positional values. The
            // check runs after logging and config setup, so the error is written to the log.
            if (args.Length != 8)
            {
                Logging.LogError("Invalid command line arguments, exiting with error code 500. File analysis will not continue for this application.");
                return string.Empty;
            }
            try
            {
                string serverPath = args[1];
                string virtualPath = args[2];
                string physicalPath = args[3];
                string appName = args[4];
                string hashedAppName = args[5];
                string customAppName = args[6];
                string findingTags = args[7];
                // The CLR version is fixed to "CLR4", so this mode never builds NetCoreServerInfo
                // and uses the container or Azure branch.
                IRequestServerInfo serverInfo = InitializeServerInfo(config, serverPath, "CLR4");
                ITeamServerCommunication teamServerComm = InitializeTeamServerCommunication(config);

                ServerFeatureConfig serverFeatureConfig = SendServerStartup(serverInfo, teamServerComm, config);
                if (serverFeatureConfig == null)
                {
                    Logging.LogError("Failing TeamServer ServerFeatureConfig, exiting with error code 500. File analysis will not continue for this application.");
                    return string.Empty;
                }
                Logging.SetLogLevel(config.GetStringValue("agent.logger.level", serverFeatureConfig.Features));
                // AppInfo reads application.name from the newer IConfiguration; LocalClientApplicationInfo
                // reads the same key from this Config first, so none is passed here.
                AppInfo appInfo = new AppInfo(null, serverPath, virtualPath,
                    physicalPath, appName, hashedAppName);
                LocalClientApplicationInfo applicationInfo = new LocalClientApplicationInfo(config, new EnvironmentWrap(), appInfo, null);
                // Blank or whitespace-only overrides keep the name and tags derived by
                // LocalClientApplicationInfo.
                if (!string.IsNullOrWhiteSpace(customAppName))
                {
                    applicationInfo.AppName = customAppName;
                }
                if (!string.IsNullOrWhiteSpace(findingTags))
                {
                    applicationInfo.FindingTags = findingTags;
                }

                var applicationInfoValidator = new RequestApplicationInfoValidator();
                if (!applicationInfoValidator.ValidateAndLog(applicationInfo))
                {
                    // The failure message is non-empty, so Main exits with 0 even though no
                    // analysis runs.
                    applicationInfo.Status = ApplicationStatus.MetadataError;
                    return "Configuration validation failure detected, no further analysis will occur.";
                }

                AppCreateRequest appCreateRequest = new AppCreateRequest(serverInfo, applicationInfo);
                TeamServerResponse appCreateResponse = teamServerComm.SendRequestAndWaitForResponse(appCreateRequest);

                // When TeamServer rejects or blocks the application, the message it gives is both
                // logged and returned as the result.
                if (!AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(applicationInfo, appCreateResponse, out string appBlockedMsg))
                {
                    Logging.LogError(appBlockedMsg);
                    return appBlockedMsg;
                }

                List<string> appPaths;
                bool usingContainer = config.GetBoolValue("agent.dotnet.container");
                // In a container, the server path is the only application root, and
                // applicationHost.config is not read.
                if (usingContainer)
                {
                    appPaths = new List<string>() { serverPath };
                }
                else
                {
                    string appHostConfigPath = "d:\\local\\Config\\applicationHost.config";
                    IFile fileWrapper = new FileWrap();
                    appPaths = AppHostConfigParser.GetApplicationPaths(fileWrapper, appHostConfigPath);
                }
                
                // Both a missing config file (null) and a failed or empty parse (empty list) fall
                // back to the server path alone, so analysis still runs.
                if (appPaths == null || appPaths.Count == 0)
                {
                    Logging.LogWarning("Unable to parse applications from applicationHost file. File analysis will continue but may contain findings from child applications.");
                    appPaths = new List<string>() { serverPath };
                }
                Logging.LogDebug("Custom AppSetting - AppName: {0}", applicationInfo.AppName);
                Logging.LogDebug("Custom AppSetting - FindingTags: {0}", applicationInfo.FindingTags);

                // Framework version is fixed to 4.0 and IIS Express is off, matching the "CLR4"
                // server info above.
                var fileAnalysisSettings = new FileAnalysisSettings(config, serverFeatureConfig.Features, applicationInfo.CreationSettings)
                {
                    PhysicalPath = physicalPath,
                    VirtualPath = virtualPath,
                    ServerAppPaths = appPaths,
                    ShouldBeAnalyzed = true,
                    IsIISExpress = false,
                    FrameworkVersion = new Version(4, 0)
                };
                FileWrap fileWrap = new FileWrap();
                FileAnalysisEngine analysisEngine = new FileAnalysisEngine(fileWrap);
                var fileAnalysisResults = analysisEngine.AnalyzeApplication(fileAnalysisSettings);

                var sendTasks = new List<Task<TeamServerResponse>>();

                if (fileAnalysisResults != null)
                {

                    if (fileAnalysisResults.Findings != null && fileAnalysisResults.Findings.Count > 0)
                    {
                        Logging.LogAlways(LoggingLevel.Info, "File analysis found [{0}] findings. Sending to TeamServer.", fileAnalysisResults.Findings.Count);

                        foreach (DalteNo.TeamServerMessages.Finding.FindingDTM finding in fileAnalysisResults.Findings)
                        {
                            // Tags and application name are overwritten on every finding so each
                            // trace reports under the possibly customized application.
                            finding.Tags = applicationInfo.FindingTags; //set our tags to match the applicaton
                            finding.ApplicationName = applicationInfo.AppName;

                            TraceRequest traceRequest = new TraceRequest(serverInfo, applicationInfo, finding);
                            // SendRequest returns a task without waiting; all tasks are collected
                            // and awaited together below.
                            var response = teamServerComm.SendRequest(traceRequest);

                            sendTasks.Add(response);
                        }
                    }

                    // The technology inventory is sent whenever analysis returned results, even
                    // with zero findings, and uses fixed 1000 ms durations.
                    var technologyActivity = new AppActivityRequestJson()
                    {
                        Inventory = new InventoryActivity()
                        {
                            Technologies = fileAnalysisResults.Technologies,
                            ActivityDurationMs = 1000
                        },
                        MillisecondsSinceLastUpdate = 1000
                    };
                    var technologyRequest = new AppActivityRequest(serverInfo, applicationInfo, technologyActivity);
                    var techResponse = teamServerComm.SendRequest(technologyRequest);
                    sendTasks.Add(techResponse);

                    // This blocks until every send finishes; the count includes the inventory
                    // request, so three findings log 4 completed requests.
                    Task.WhenAll(sendTasks).ContinueWith((a) => 
                    {
                        Logging.LogAlways(LoggingLevel.Info, $"Completed {a.Result.Length} requests to TeamServer.");
                    }).GetAwaiter().GetResult();
                }

                // This success message is also returned when the analysis engine returns null and
                // nothing is sent.
                return "Successfully completed file analysis.";
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown, so it leaves Main instead of reaching the
                // exit-code logic.
                Logging.LogError("Error during file analysis: {0}", e);
                throw;
            }
        }
    }
}
