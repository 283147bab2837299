/*
 * Applies a downloaded config/policy to the shared SensorsInitState and then starts the sensor
 * subsystems in a fixed order. The order is data masking and exclusions, then event controllers
 * and plugins, then protect, activity tracking, optional route discovery, background findings and
 * the reporter cleanup timer. Outside IIS-only .NET Framework hosts, the instrumentation policy is
 * passed to the native profiler through an exported function. Last, it picks background job types
 * from config flags and the runtime kind, matches them to the injected jobs, hands them to the job
 * container and starts processing with a shutdown hook. Any failure in Initialize is logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Actions;
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess;
using LanlaTra.Assess.Reporting;
using LanlaTra.BackgroundJobs;
using LanlaTra.Exclusions;
using LanlaTra.Protect;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors.SensorInitialization
{
    /// <summary>
    /// Initialize is the single public entry point and should be called once with the policy,
    /// because it starts timers, jobs and processing and adds shutdown handlers.
    /// </summary>
    public class SensorsInitializer : ISensorsInitializer
    {
        private readonly IConfiguration _config;

        private readonly List<IDataFlowActionCreator> _dataActionFlowCreators;

        private readonly IApplicationActivityTracker _activityTracker;

        private readonly RouteDiscoveryManager _routeDiscoveryManager;

        private readonly BackgroundFindingsManager _backgroundFindingsManager;

        private readonly IEnumerable<ISensorPlugin> _sensorPlugins;

        private readonly ISensorBackgroundJob[] _backgroundJobs;

        private readonly SensorsInitState _sensorInitState;

        /// <summary>
        /// Set by Initialize; InitializeEventControllerCommon and InitializePolicyInProfiler read
        /// it, so both must run after that assignment.
        /// </summary>
        private ConfigPolicyDTO _configPolicy;

        private readonly AppInfo _appInfo;

        private readonly IVulnerabilityReporter _vulnerabilityReporter;

        private readonly IDataMaskingManager _dataMaskingManager;

        private readonly IProtectManager _protectManager;

        private readonly IExclusionManager _exclusionManager;

        private readonly IRuntimeUtil _runtimeUtil;

        private readonly ILanlaTraRuntime _sensorsRuntime;

        private readonly IExportsHelper _exportsHelper;

        private readonly IProcessingServerManager _processingServerManager;

        private readonly ISensorBackgroundJobContainer _backgroundJobContainer;

        private InitializeRejitProfilerDelegate _initializeRejitProfiler;

        public SensorsInitializer(
            IConfiguration config,
            IEnumerable<IDataFlowActionCreator> dataFlowActionCreators,
            IApplicationActivityTracker activityTracker,
            RouteDiscoveryManager routeDiscoveryManager,
            BackgroundFindingsManager backgroundFindingsManager,
            IEnumerable<ISensorPlugin> sensorPlugins,
            ISensorBackgroundJob[] backgroundJobs,
            SensorsInitState sensorInitState,
            AppInfo appInfo,
            IVulnerabilityReporter vulnerabilityReporter,
            IDataMaskingManager dataMaskingManager,
            IProtectManager protectManager,
            IExclusionManager exclusionManager,
            IRuntimeUtil runtimeUtil,
            ILanlaTraRuntime sensorRuntime,
            IExportsHelper exportsHelper,
            IProcessingServerManager processingServerManager,
            ISensorBackgroundJobContainer backgroundJobContainer
        )
        {
            _config = config;
            // The creators sequence is turned into a list once, so building RuleActionMap does not
            // enumerate the injected sequence again.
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
            _backgroundJobContainer = backgroundJobContainer;
        }

        public void Initialize(ConfigPolicyDTO configPolicy)
        {
            // This is true only when assess and protect are enabled and inventory is disabled;
            // here it changes only the debug message text.
            var inventoryOnly = _config.GetBoolValue(ConfigKeys.Assess.DISABLED) == false && _config.GetBoolValue(ConfigKeys.Protect.DISABLED) == false && _config.GetBoolValue(ConfigKeys.Inventory.DISABLED) == true;

            _configPolicy = configPolicy;

            try
            {
                Logging.LogDebug(() => inventoryOnly ? "Skipping Policy download and profiler initialization due to Inventory only mode" : "Initializing");

                _sensorInitState.Application = _appInfo;

                _sensorInitState.AppCreationSettings = _configPolicy.AppCreationSettings;
                _sensorInitState.ShouldIgnoreApplication = false;
                _sensorInitState.ConfigAndPolicy = _configPolicy;

                _sensorInitState.IsHeaderCheckingEnabled = false;
                // A null Directories value becomes an empty list, so readers of
                // ApplicationDirectories never see null.
                _sensorInitState.ApplicationDirectories = _configPolicy.Directories ?? new List<string>();

                // This needs configPolicy.AppCreationSettings to be non-null; a null value throws
                // here and is logged and rethrown by the catch below.
                _dataMaskingManager.Initialize(configPolicy.AppCreationSettings.DataMaskingSettings);
                _exclusionManager.Initialize(configPolicy.AppCreationSettings.Exclusions);

                // Masking and exclusions are set up first, before the rule map, plugins and
                // protect manager are built.
                InitializeEventControllerCommon();

                _protectManager.Initialize(configPolicy.Config.Protect, configPolicy.AppCreationSettings, configPolicy.Config.SearcherSettings);

                _activityTracker.Initialize(_config);

                // Route discovery starts only when assess is disabled and minimal instrumentation
                // is requested.
                if (_config.GetBoolValue(ConfigKeys.Assess.DISABLED) == true && _config.GetBoolValue(ConfigKeys.Inventory.MINIMALLY_INSTRUMENT) == true)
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
                // A bare throw rethrows the exception with its original stack trace after it has
                // been logged.
                throw;
            }
        }

        private void InitializeEventControllerCommon()
        {
            Logging.LogInfo(() => "Initializing event controllers");

            SigRulesPolicy sigRulesPolicy = PolicyParser.CreateSigRulesFromPolicy(_configPolicy.Policy);

            // Rule actions are built from the signature rules parsed out of the policy together
            // with the injected data-flow action creators.
            _sensorInitState.RuleActionMap = new RuleActionMap(sigRulesPolicy.SigRules, _dataActionFlowCreators, _config);
            var sendTrace = _config.GetBoolValue(ConfigKeys.Assess.SEND_TRACE);
            

            if (sendTrace)
            {
                 // With SEND_TRACE on, the rule map disables rules using the app creation
                 // settings.
                 _sensorInitState.RuleActionMap.DisableRules(_config, 
                                                             _configPolicy.AppCreationSettings);
            }

            PropAndFieldInfoCache.Initialize();

            foreach (var plugin in _sensorPlugins)
            {
                plugin.Initialize();
            }

            // This is the same runtime test the detailed finding logger uses: .NET Core, Azure, or
            // not IIS-only all take the profiler path.
            if (_runtimeUtil.NetCore || _runtimeUtil.AzureEnvironment || !_runtimeUtil.IisOnly)
            {
                if (_sensorsRuntime.IsClr2)
                {
                    Logging.LogError("Proxy is required to run on .NetFramework4+ to instrument this app");
                    // On CLR 2 only an error is logged and the method returns; the profiler policy
                    // is not sent, and Initialize still goes on.
                    return;
                }

                InitializePolicyInProfiler();
            }
        }

        private void InitializePolicyInProfiler()
        {
            // The bitness of the process decides which configured path is used to load the
            // exported function, so it matches the process architecture.
            var runtimeDir = _runtimeUtil.X64BitProcess
                                 ? _config.GetStringValue(ProfilerConfigKeys.PROCESS_INFO_64)
                                 : _config.GetStringValue(ProfilerConfigKeys.PROCESS_INFO);

            try
            {
                _initializeRejitProfiler = _exportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(runtimeDir, "InitializeRejitProfiler");
            }
            catch (Exception e)
            {
                Logging.LogError($"InitializeRejitProfiler failed to get exported method. Exception:{e}");
                throw;
            }

            Logging.LogDebug(() => $"Sending instrumentation policy to profiler");
            // The profiler gets the instrumentation policy with the team server config XML
            // appended as one string; a false result stops Initialize with
            // ReJitInitializationException.
            var rejitResult = _initializeRejitProfiler(_configPolicy.InstrumentationPolicy + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_config));

            Logging.LogDebug(() => $"Releasing memory from golang.  ReJitResult:{rejitResult}");

            if (!rejitResult)
            {
                throw new ReJitInitializationException("Failed to initialize profiler with initial policy");
            }
        }

        /// <summary>
        /// The XML is marshalled as a null-terminated UTF-16 (LPWStr) string for the native export.
        /// </summary>
        private delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)]string instrumentationXml);

        private void StartBackgroundJobs()
        {
            var processingJobs = new List<SensorBackgroundJobType>();

            var debugBcify = _config.GetBoolValue(ConfigKeys.Setup.DEBUG_BCIFY);

            // All nine core jobs are added only when at least one of these three flags is on;
            // otherwise this list gets only the jobs added below.
            if (debugBcify || _config.GetBoolValue(ConfigKeys.Agent.Java.DEBUG_SENSOR) || _config.GetBoolValue(ConfigKeys.Inventory.PREVENT_SECURITY_CONTROLS))
            {
                processingJobs.AddRange(new[]
                {
                    SensorBackgroundJobType.MessageQueue,
                    SensorBackgroundJobType.SendApplicationActivity,
                    SensorBackgroundJobType.SendObservedRoutes,
                    SensorBackgroundJobType.SendApplicationUpdate,
                    SensorBackgroundJobType.GetLibrariesFromProfiler,
                    SensorBackgroundJobType.ConfigUpdateCheck,
                    SensorBackgroundJobType.CleanupSampling,
                    SensorBackgroundJobType.SendBackgroundFindingsJob,
                    SensorBackgroundJobType.SendApplicationInventory
                });
            }

            // This reads the same key as debugBcify, so SendPossibleSecurityControls is added only
            // in that mode.
            if (_config.GetBoolValue(ConfigKeys.Setup.DEBUG_BCIFY))
            {
                processingJobs.Add(SensorBackgroundJobType.SendPossibleSecurityControls);
            }


            // This is the exact opposite of the profiler condition above: IIS-only .NET Framework
            // hosts get SendRemoteStatus, and every other host gets SendServerActivity.
            if (!_runtimeUtil.NetCore && !_runtimeUtil.AzureEnvironment && _runtimeUtil.IisOnly)
            {
                processingJobs.Add(SensorBackgroundJobType.SendRemoteStatus);
            }
            else
            {
                processingJobs.Add(SensorBackgroundJobType.SendServerActivity);
            }

            // The library usage report runs unless usage telemetry is explicitly disabled.
            if (!_config.GetBoolValue(ConfigKeys.Inventory.AUTO_LIBRARY_USAGE_TELEMETRY_DISABLED))
            {
                processingJobs.Add(SensorBackgroundJobType.SendLibraryUsageReport);
            }

            var allBackgroundJobs = new List<ISensorBackgroundJob>();

            foreach (SensorBackgroundJobType jobType in processingJobs)
            {
                // If two injected jobs share a JobType, SingleOrDefault throws
                // InvalidOperationException; a type with no job logs a warning and is skipped.
                ISensorBackgroundJob job = _backgroundJobs.SingleOrDefault(b => b.JobType == jobType);

                if (job == null)
                {
                    Logging.LogWarning($"Background job type {jobType} found, but not added in {nameof(Startup)}.");
                    continue;
                }

                allBackgroundJobs.Add(job);
            }

            // Jobs are given to the container before StartProcessing, so processing starts with
            // the full set.
            _backgroundJobContainer.SetJobs(allBackgroundJobs);

            _processingServerManager.StartProcessing();

            // On .NET Core shutdown is tied to ProcessExit; on .NET Framework it is tied to the
            // current AppDomain's unload.
            if (_runtimeUtil.NetCore)
            {
                AppDomain.CurrentDomain.ProcessExit += (sender, eventArgs) => { _processingServerManager.Shutdown(); };
            }
            else
            {
                AppDomain.CurrentDomain.DomainUnload += (sender, eventArgs) => { _processingServerManager.Shutdown(); };
            }
        }
    }
}
