/*
 * Brings the sensors up from a configuration and policy in one ordered pass driven by Initialize.
 * It first publishes the policy and application to the shared SensorsInitState, then sets up data
 * masking and exclusions and builds the rule action map and plugins. Outside IIS-only hosting it
 * also hands the instrumentation policy to a native profiler through an exported function.
 * Protect, activity tracking, optional route discovery and background findings follow, and the
 * pass ends by queuing and starting background jobs and the processing server. Any exception is
 * logged and rethrown to the caller.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Enums;
using DalteNo.Utilities;
using LanlaTra.Actions;
using LanlaTra.Assess;
using LanlaTra.BackgroundJobs;
using LanlaTra.Exclusions;
using LanlaTra.Protect;
using DalteNo;
using DalteNo.Policy;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanlaTra.Sensors.SensorInitialization
{
    /// <summary>
    /// Controls all hooked (internal) events
    /// </summary>
    public class SensorsInitializer
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Copied to a list once, so the sequence given to the constructor is enumerated a single
        /// time.
        /// </summary>
        private readonly List<IDataFlowActionCreator> _dataActionFlowCreators;
        private readonly ApplicationActivity.IApplicationActivityTracker _activityTracker;
        private readonly RouteCoverage.RouteDiscoveryManager _routeDiscoveryManager;
        private readonly Assess.BackgroundFindingsManager _backgroundFindingsManager;
        private readonly IEnumerable<ISensorPlugin> _sensorPlugins;
        private readonly ISensorBackgroundJob[] _backgroundJobs;
        private readonly SensorsInitState _sensorInitState;
        /// <summary>
        /// Set by Initialize and read by InitializeEventControllerCommon and
        /// InitializePolicyInProfiler, so it must be assigned before either of them runs.
        /// </summary>
        private ConfigPolicyDTO _configPolicy;
        private readonly AppInfo _appInfo;
        private readonly Assess.Reporting.IVulnerabilityReporter _vulnerabilityReporter;
        private readonly Loggers.IDataMaskingManager _dataMaskingManager;
        private readonly IProtectManager _protectManager;
        private readonly IExclusionManager _exclusionManager;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly ILanlaTraRuntime _sensorsRuntime;
        private readonly Utilities.IExportsHelper _exportsHelper;
        private readonly IProcessingServerManager _processingServerManager;

        // ReSharper disable once SuggestBaseTypeForParameter
        public SensorsInitializer(
            IConfiguration config,
            IEnumerable<IDataFlowActionCreator> dataFlowActionCreators,
            ApplicationActivity.IApplicationActivityTracker activityTracker,
            RouteCoverage.RouteDiscoveryManager routeDiscoveryManager,
            BackgroundFindingsManager backgroundFindingsManager,
            IEnumerable<ISensorPlugin> sensorPlugins,
            ISensorBackgroundJob[] backgroundJobs,
            SensorsInitState sensorInitState,
            AppInfo appInfo,
            Assess.Reporting.IVulnerabilityReporter vulnerabilityReporter,
            Loggers.IDataMaskingManager dataMaskingManager,
            IProtectManager protectManager,
            IExclusionManager exclusionManager,
            IRuntimeUtil runtimeUtil,
            ILanlaTraRuntime sensorRuntime,
            Utilities.IExportsHelper exportsHelper,
            IProcessingServerManager processingServerManager
            )
        {
            _config = config;
            _dataActionFlowCreators = dataFlowActionCreators.ToList();
            _activityTracker = activityTracker;
            _routeDiscoveryManager = routeDiscoveryManager;
            _backgroundFindingsManager = backgroundFindingsManager;
            _sensorPlugins = sensorPlugins;
            _backgroundJobs = backgroundJobs;
            _sensorInitState = sensorInitState;
            _appInfo = appInfo;
            _vulnerabilityReporter = vulnerabilityReporter;
            _dataMaskingManager = dataMaskingManager;
            _protectManager = protectManager;
            _exclusionManager = exclusionManager;
            _runtimeUtil = runtimeUtil;
            _sensorsRuntime = sensorRuntime;
            _exportsHelper = exportsHelper;
            _processingServerManager = processingServerManager;
        }

        public void Initialize(ConfigPolicyDTO configPolicy)
        {
            // Must be stored first, because the common initialization below parses this field
            // rather than the parameter.
            _configPolicy = configPolicy;
            var inventoryOnly = false;

            // Inventory-only means assess and protect are both off while inventory is on; the flag
            // only selects which debug message is written.
            if (!_config.GetBoolValue("assess.enable") && !_config.GetBoolValue("protect.enable") && _config.GetBoolValue("inventory.enable"))
            {
                inventoryOnly = true;
            }

            try
            {
                Logging.LogDebug(() => inventoryOnly ? "Initializing EventController with in activity mode." : "Initializing EventController with in full mode.");

                // Published to the shared init state before the managers below are initialized;
                // the ignore and header checking flags get fixed false values whatever the
                // configuration says.
                _sensorInitState.Application = _appInfo;
                _sensorInitState.AppCreationSettings = _configPolicy.AppCreationSettings;
                _sensorInitState.ShouldIgnoreApplication = false;
                _sensorInitState.ConfigAndPolicy = _configPolicy;

                _sensorInitState.IsHeaderCheckingEnabled = false;

                // Masking and exclusions take their settings from the policy's app creation
                // settings, not from the configuration interface.
                _dataMaskingManager.Initialize(configPolicy.AppCreationSettings.DataMaskingSettings);
                _exclusionManager.Initialize(configPolicy.AppCreationSettings.Exclusions);

                // Builds rules and plugins and may call into the profiler; if that step throws,
                // none of the later managers or background jobs start.
                InitializeEventControllerCommon();

                _protectManager.Initialize(configPolicy.Config.Protect, configPolicy.AppCreationSettings, configPolicy.Config.SearcherSettings);
                _activityTracker.Initialize(_config);

                // Route discovery needs both assess and route coverage enabled; with assess off,
                // the route coverage switch has no effect here.
                if (_config.GetBoolValue("assess.enable")
                    && _config.GetBoolValue("agent.route_coverage.enable"))
                {
                    _routeDiscoveryManager.Initialize();
                }

                _backgroundFindingsManager.Initialize();
                _vulnerabilityReporter.StartCleanupTimer();

                StartBackgroundJobs();
            }
            catch (Exception e)
            {
                Logging.LogError(e.ToString());
                // throw; rethrows the same exception with its stack intact after logging, so a
                // failed initialization still reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Turns the policy's signature rules into a RuleActionMap paired with the data flow action
        /// creators, disables rules in assess mode, fills the body parsing cache and initializes
        /// plugins in enumeration order.
        /// </summary>
        private void InitializeEventControllerCommon()
        {
            Logging.LogInfo(() => $"Application is NOT archived. Proceeding with analysis.");

            var sigRuleInfo = PolicyParser.CreateSigRulesFromPolicy(_configPolicy.Policy);
            _sensorInitState.RuleActionMap = new RuleActionMap(sigRuleInfo.SigRules, _dataActionFlowCreators);

            // DisableRules runs only when assess is enabled; in protect or inventory mode no rules
            // are disabled here.
            if (_config.GetBoolValue("assess.enable"))
            {
                //assess mode
                _sensorInitState.RuleActionMap.DisableRules(_config, _configPolicy.AppCreationSettings);
            }

            // initialize the body parsing cache for performance
            PropAndFieldInfoCache.Initialize();

            foreach (var plugin in _sensorPlugins)
            {
                plugin.Initialize();
            }

            // Same test as isServerMode in StartBackgroundJobs (.NET Core, Azure, or any host that
            // is not IIS-only); keep both in step when changing one.
            if (_runtimeUtil.NetCore || _runtimeUtil.AzureEnvironment || !_runtimeUtil.IisOnly)
            {
                // On CLR 2 the profiler call is skipped and this method returns, yet Initialize
                // still goes on to protect, activity tracking and background jobs because only
                // this method exits.
                if (_sensorsRuntime.IsClr2)
                {
                    Logging.LogError("Telrario.NET is not supported for .NET 3.5 in container/Azure mode. This process will not be instrumented.");
                    return;
                }

                InitializePolicyInProfiler();
            }
        }

        /// <summary>
        /// The XML crosses to native code as a null-terminated UTF-16 string, and the bool return
        /// is marshaled by default as a 4-byte Win32 BOOL.
        /// </summary>
        private delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)] string instrumentationXml);
        
        private InitializeRejitProfilerDelegate _initializeRejitProfiler;

        private void InitializePolicyInProfiler()
        {
            var path32 = _config.GetStringValue("agent.dotnet.secret.profiler32_path");
            var path64 = _config.GetStringValue("agent.dotnet.secret.profiler64_path");

            // Picks the profiler binary matching process bitness: a 64-bit process uses the 64-bit
            // path, anything else the 32-bit one.
            var profilerPath = _runtimeUtil.X64BitProcess ? path64 : path32;
            
            try
            {
                // ExportsHelper throws ApplicationException if the module won't load or lacks the
                // export; it is logged here and again by Initialize before reaching the caller.
                _initializeRejitProfiler = 
                    _exportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(profilerPath, "InitializeRejitProfiler");
            }
            catch (Exception e)
            {
                Logging.LogError($"{nameof(SensorsInitializer)}.{nameof(InitializePolicyInProfiler)}: " +
                                 $"Could not initialize profiler. {e}");
                throw;
            }

            Logging.LogDebug(() => $"InitializePolicyInProfiler: InitializeRejitProfilerDelegate successfully populated, calling InitializeRejitProfiler.");
            // The policy and the configuration XML are joined by plain concatenation with no
            // separator, so the profiler receives one combined string.
            var rejitResult = _initializeRejitProfiler(_configPolicy.InstrumentationPolicy + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_config));
            Logging.LogDebug(() => $"{nameof(SensorsInitializer)}.{nameof(InitializePolicyInProfiler)} InitializeRejitProfiler result: {rejitResult}");

            // A false result stops initialization with ReJitInitializationException, which
            // Initialize logs and rethrows.
            if (!rejitResult)
            {
                throw new ReJitInitializationException("InitializePolicyInProfiler ReJIT failed. Check profiler logs for ReJIT errors.");
            }
        }

        private void StartBackgroundJobs()
        {
            // Nine jobs are shared by every enabled mode; for example, assess under IIS-only
            // hosting gives 9 + SendPossibleSecurityControls + SendRemoteStatus = 11 jobs, protect
            // alone on .NET Core gives 9 + SendServerActivity = 10, and with assess, protect and
            // inventory all off only the status or server activity job is queued.
            List<SensorBackgroundJobType> jobs = new List<SensorBackgroundJobType>();

            var assessOrProtectOrInventoryEnabled = _config.GetBoolValue("assess.enable") 
                                                        || _config.GetBoolValue("protect.enable")
                                                        || _config.GetBoolValue("inventory.enable");
            var isServerMode = _runtimeUtil.NetCore || _runtimeUtil.AzureEnvironment || !_runtimeUtil.IisOnly;
            var isAssessMode = _config.GetBoolValue("assess.enable");

            if (assessOrProtectOrInventoryEnabled)
            {
                jobs.AddRange(new[]
                {
                    SensorBackgroundJobType.MessageQueue,
                    SensorBackgroundJobType.SendApplicationActivity,
                    SensorBackgroundJobType.SendObservedRoutes,
                    SensorBackgroundJobType.SendApplicationUpdate,
                    SensorBackgroundJobType.GetLibrariesFromProfiler,
                    SensorBackgroundJobType.ConfigUpdateCheck,
                    SensorBackgroundJobType.CleanupSampling,
                    SensorBackgroundJobType.SendBackgroundFindingsJob,
                    SensorBackgroundJobType.SendApplicationInventory,
                });
            }

            if (isAssessMode)
            {
                jobs.Add(SensorBackgroundJobType.SendPossibleSecurityControls);
            }

            if (!isServerMode)
            {
                jobs.AddRange(new[]
                {
                    SensorBackgroundJobType.SendRemoteStatus
                });
            }
            else
            {
                jobs.AddRange(new[]
                {
                    SensorBackgroundJobType.SendServerActivity
                });
            }

            foreach (var jobType in jobs)
            {
                // SingleOrDefault throws InvalidOperationException if two registered jobs share a
                // type; a type with no registered job is logged and skipped instead.
                var job = _backgroundJobs.SingleOrDefault(b => b.JobType == jobType);
                if (job == null)
                {
                    Logging.LogWarning($"Could not resolve background job {jobType}");
                    continue;
                }

                SensorBackgroundThread.AddJob(job);
            }

            // The thread is started only after every resolved job has been added.
            SensorBackgroundThread.StartThread();

            _processingServerManager.StartProcessing();

            // Ties processing server shutdown to unload of the current AppDomain; the handler
            // captures this initializer and keeps it reachable until then.
            AppDomain.CurrentDomain.DomainUnload += (sender, eventArgs) =>
            {
                _processingServerManager.Shutdown();
            };
        }
    }

    /// <summary>
    /// Thrown when the profiler's ReJIT setup call returns false; the protected constructor
    /// supports runtime serialization of the exception.
    /// </summary>
    [Serializable]
    public class ReJitInitializationException : Exception
    {
        public ReJitInitializationException()
        {
        }

        public ReJitInitializationException(string message) : base(message)
        {
        }

        public ReJitInitializationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ReJitInitializationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
