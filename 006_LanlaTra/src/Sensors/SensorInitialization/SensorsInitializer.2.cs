/*
 * Sets up the agent's sensors in a fixed order from one configuration and policy snapshot. The
 * constructor only stores its injected services; all work happens in Initialize, which must be
 * given a ConfigPolicyDTO first, since later steps read it from the _configPolicy field.
 * Initialize fills the shared SensorsInitState, initializes sampling, masking, exclusions, the
 * rule action map, plugins, protection, the stack trace cache, activity tracking and optional
 * route discovery, then schedules background jobs and, on .NET Framework, may start static file
 * analysis. Any exception during this sequence is logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.ActionMap;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.Sampling;
using LanlaTra.Protect;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Utilities;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.ApplicationActivity;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Exclusions;

namespace LanlaTra.Sensors.SensorInitialization
{
    /// <summary>
    /// Holds no logic until Initialize is called, and the private helpers assume Initialize has
    /// already stored the policy.
    /// </summary>
    public class SensorsInitializer
    {
        private readonly IConfig _config;
        private readonly IDataStructureFactory _dataStructureFactory;
        private readonly IStackTraceDictionary _stackTraceDictionary;
        /// <summary>
        /// Filled with ToList in the constructor, so the rule action map is built from a list
        /// rather than from the injected sequence.
        /// </summary>
        private readonly List<IDataFlowActionCreator> _dataActionFlowCreators;
        private readonly ApplicationActivityTracker _activityTracker;
        private readonly RouteDiscoveryManager _routeDiscoveryManager;
        private readonly IEnumerable<ISensorPlugin> _sensorPlugins;
        private readonly SensorBackgroundJob[] _backgroundJobs;
        private readonly SensorsInitState _sensorInitState;
        /// <summary>
        /// Not readonly because it is only known when Initialize runs;
        /// InitializeEventControllerCommon and InitializePolicyInProfiler read it and would see
        /// null if called earlier.
        /// </summary>
        private ConfigPolicyDTO _configPolicy;
        private readonly AppInfo _appInfo;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly IProtectManager _protectManager;
        private readonly IExclusionManager _exclusionManager;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly ITelrarioDirectoryProvider _directoryProvider;
        /// <summary>
        /// Assigned only on the .NET Core path, from a function exported by the native profiler
        /// library.
        /// </summary>
        private InitializeRejitProfilerDelegate _initializeRejitProfiler;

        public SensorsInitializer(IConfig config, IDataStructureFactory dataStructureFactory, IStackTraceDictionary stackTraceDictionary,
            IEnumerable<IDataFlowActionCreator> dataFlowActionCreators, ApplicationActivityTracker activityTracker,
            RouteDiscoveryManager routeDiscoveryManager, IEnumerable<ISensorPlugin> sensorPlugins, SensorBackgroundJob[] backgroundJobs, SensorsInitState sensorInitState, AppInfo appInfo, IVulnerabilityReporter vulnerabilityReporter
            , IDataMaskingManager dataMaskingManager, IProtectManager protectManager, IExclusionManager exclusionManager, IRuntimeUtil runtimeUtil, ITelrarioDirectoryProvider directoryProvider)
        {
            // Declare the state variables.
            _config = config;
            _dataStructureFactory = dataStructureFactory;
            _stackTraceDictionary = stackTraceDictionary;
            _dataActionFlowCreators = dataFlowActionCreators.ToList();
            _activityTracker = activityTracker;
            _routeDiscoveryManager = routeDiscoveryManager;
            _sensorPlugins = sensorPlugins;
            _backgroundJobs = backgroundJobs;
            _sensorInitState = sensorInitState;
            _appInfo = appInfo;
            _vulnerabilityReporter = vulnerabilityReporter;
            _dataMaskingManager = dataMaskingManager;
            _protectManager = protectManager;
            _exclusionManager = exclusionManager;
            _runtimeUtil = runtimeUtil;
            _directoryProvider = directoryProvider;
        }

        public void Initialize(ConfigPolicyDTO configPolicy)
        {
            _configPolicy = configPolicy;
            // True only when assess and protect are both off and inventory is on; for example
            // assess=false, protect=false, inventory=true gives true. Here it only chooses the log
            // message below.
            bool activityMode = !_config.GetBoolValue("assess.enable") &&
                                !_config.GetBoolValue("protect.enable") &&
                                _config.GetBoolValue("inventory.enable");
            try
            {
                Logging.LogDebug(activityMode ? "Initializing EventController with in activity mode." :
                    "Initializing EventController with in full mode.");
                // The parsed setting is used twice: DISABLE turns off propagator stack traces, and
                // ENABLE_ONCE is passed to the stack trace cache further down.
                StackTraceConfiguration stackTraceConfig =
                    ConfigUtil.ParseStackTraceConfig(_config.GetStringValue("assess.stacktraces"));
                // These assignments publish the application and policy into the shared state
                // object before any component that reads it is initialized.
                _sensorInitState.Application = _appInfo;
                _sensorInitState.AppCreationSettings = _configPolicy.AppCreationSettings;
                // Both flags are reset to false explicitly rather than left to whatever the state
                // object held before.
                _sensorInitState.ShouldIgnoreApplication = false;
                _sensorInitState.ConfigAndPolicy = _configPolicy;
                _sensorInitState.EnablePropagatorStackTraces = stackTraceConfig != StackTraceConfiguration.DISABLE;
                _sensorInitState.IsHeaderCheckingEnabled = false;
                _sensorInitState.LogAssessFindingsInHeader = _config.GetBoolValue("agent.dotnet.secret.finding_header");
                RequestSamplingCache.Initialize(_dataStructureFactory, new DateTimeWrap());
                _dataMaskingManager.Initialize(configPolicy.AppCreationSettings.DataMaskingSettings);
                _exclusionManager.Initialize(configPolicy.AppCreationSettings.Exclusions);
                // Builds the rule action map, initializes plugins and, on .NET Core, the profiler,
                // after masking and exclusions are set and before protection is initialized.
                InitializeEventControllerCommon();
                _protectManager.Initialize(configPolicy.Config.Protect, configPolicy.AppCreationSettings, configPolicy.Config.SearcherSettings);
                StackTraceCache.Init(_stackTraceDictionary, _dataStructureFactory, _config.GetBoolValue("assess.cache.enable_stacktrace_cache"),
                    stackTraceConfig == StackTraceConfiguration.ENABLE_ONCE);
                SnapshotCreator.Instance = new SnapshotCreator(_config);
                _activityTracker.Initialize(_config);
                // Route discovery is initialized only when route coverage is enabled in the
                // config; otherwise the manager is left untouched.
                if (RouteCoverageUtils.IsEnabled(_config))
                {
                    _routeDiscoveryManager.Initialize();
                }
                _vulnerabilityReporter.StartCleanupTimer();

                // Background jobs and static analysis start last, once all shared state and caches
                // above have been set up.
                StartBackgroundJobs();
                StartStaticAnalysis();
            }
            catch (Exception e)
            {
                // Logs the full exception text, then the bare throw rethrows the same exception
                // with its original stack trace so the caller still sees the failure.
                Logging.LogError(e.ToString());
                throw;
            }
        }

        /// <summary>
        ///  Do any initialization we can do before the app server is started
        /// </summary>
        private void InitializeEventControllerCommon()
        {
            Logging.LogInfo("Application is NOT archived. Proceeding with analysis.");

            // Signature rules come from the policy and are paired with the data flow action
            // creators to form the map stored in shared state.
            SigRulesPolicy sigRules = PolicyParser.CreateSigRulesFromPolicy(_configPolicy.Policy);
            _sensorInitState.RuleActionMap = new RuleActionMap(sigRules.SigRules, _dataActionFlowCreators);
            // Disable any rules that are covered by they legacy action treatment in assess mode.
            if (_config.GetBoolValue("assess.enable"))
            {
                // In assess mode some rules are switched off in the map, based on the config and
                // the application creation settings.
                _sensorInitState.RuleActionMap.DisableRules(_config, _configPolicy.AppCreationSettings);
            }

            PropAndFieldInfoCache.Initialize(_dataStructureFactory);

            // Plugins are initialized in enumeration order, after the property and field info
            // cache exists.
            foreach (ISensorPlugin sensorPlugin in _sensorPlugins)
            {
                sensorPlugin.Initialize();
            }

            // Only do this for .NET Core, this operation is handled by secret methods injected by the profiler in framework environments.  The semantics are semi-different in each runtime
            if (_runtimeUtil.NetCore)
            {
                // On .NET Framework this step is skipped entirely, so the rejit profiler delegate
                // stays unset there.
                InitializePolicyInProfiler();
            }
        }

        /// <summary>
        /// Passes configuration and settings down to the rejit profiler for things like server-contextual instrumentation
        /// </summary>
        private void InitializePolicyInProfiler()
        {
            var profiler32Path = _config.GetStringValue("agent.dotnet.secret.profiler32_path");
            var profiler64Path = _config.GetStringValue("agent.dotnet.secret.profiler64_path");
            // Picks the library matching the process bitness: a 64-bit process uses
            // profiler64_path, otherwise profiler32_path.
            var selectedPath = _runtimeUtil.X64BitProcess ? profiler64Path : profiler32Path;
            try
            {
                // If the library or its InitializeRejitProfiler export cannot be resolved, the
                // error is logged here and rethrown, which makes Initialize fail as well.
                _initializeRejitProfiler = ExportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(selectedPath, "InitializeRejitProfiler");
            }
            catch (Exception e)
            {
                Logging.LogError($"{nameof(SensorsInitializer)}.{nameof(InitializePolicyInProfiler)}: Could not initialize profiler. {e}");
                throw;
            }
            // Sends one string made by appending the team server config XML to the instrumentation
            // policy; the boolean result is only logged, not acted on.
            var rejitResult = _initializeRejitProfiler(_configPolicy.InstrumentationPolicy + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_config));

            Logging.LogVerbose(() => $"{nameof(SensorsInitializer)}.{nameof(InitializePolicyInProfiler)} InitializeRejitProfiler result: {rejitResult}");
        }

        /// <summary>
        /// Starts the required background jobs for the agent.
        /// </summary>
        private void StartBackgroundJobs()
        {
            var scheduledJobTypes = new List<SensorBackgroundJobType>();
            // Detection counts as enabled when any one of assess, protect or inventory is turned
            // on.
            bool detectionEnabled = _config.GetBoolValue("assess.enable")
                || _config.GetBoolValue("protect.enable")
                || _config.GetBoolValue("inventory.enable");
            // Running in Azure is treated the same as the explicit container setting.
            bool isContainer = _config.GetBoolValue("agent.dotnet.container") || _runtimeUtil.AzureEnvironment;
            bool assessEnableSetting = _config.GetBoolValue("assess.enable");

            if (detectionEnabled)
            {
                // These six jobs run only when at least one detection mode is on.
                scheduledJobTypes.AddRange(new[]
                {
                    SensorBackgroundJobType.MessageQueue,
                    SensorBackgroundJobType.SendApplicationActivity,
                    SensorBackgroundJobType.SendApplicationUpdate,
                    SensorBackgroundJobType.GetLibrariesFromProfiler,
                    SensorBackgroundJobType.ConfigUpdateCheck,
                    SensorBackgroundJobType.CleanupSampling
                });
            }

            if (assessEnableSetting)
            {
                scheduledJobTypes.Add(SensorBackgroundJobType.SendPossibleSecurityControls);
            }

            // Exactly one of these two jobs is always added. For example, with assess on and not a
            // container the list holds 6 + 1 + 1 = 8 types; with every mode off and not a
            // container it holds only SendRemoteStatus.
            if (!isContainer)
            {
                scheduledJobTypes.Add(SensorBackgroundJobType.SendRemoteStatus);
            }
            else
            {
                scheduledJobTypes.Add(SensorBackgroundJobType.SendServerActivity);
            }

            foreach (var jobType in scheduledJobTypes)
            {
                // SingleOrDefault throws if two injected jobs share a type; a type with no
                // matching job is logged as a warning and skipped, so startup continues.
                var job = _backgroundJobs.SingleOrDefault(b => b.JobType == jobType);
                if (job == null)
                {
                    Logging.LogWarning($"Could not resolve background job {jobType}");
                    continue;
                }

                SensorBackgroundThread.AddJob(job);
            }

            // The background thread is started after all resolved jobs have been added, even if
            // none of them resolved.
            SensorBackgroundThread.StartThread();
        }

        /// <summary>
        /// Kick off static analysis if we're running in netfw
        /// </summary>
        private void StartStaticAnalysis()
        {
            // Static analysis starts only when every condition holds: .NET Framework, a container
            // or Azure environment, assess enabled, and analyze_files_on_startup enabled.
            if (_runtimeUtil.NetFramework)
            {
                if (_config.GetBoolValue("agent.dotnet.container") || _runtimeUtil.AzureEnvironment)
                {
                    if (_config.GetBoolValue("assess.enable") && _config.GetBoolValue("agent.analyze_files_on_startup"))
                    {
                        var appName = _config.GetStringValue("application.name");
                        var sessionTags = _config.GetStringValue("assess.tags");

                        // Passes install and application location details plus the configured
                        // application name and assess tags to the local analysis wrapper.
                        LocalFileAnalysisWrapper.RunStaticAnalysis(_runtimeUtil.CommonAssemblyDirectory,
                            _directoryProvider.InstallDirectorySensors,
                            _appInfo.ServerPath,
                            _appInfo.VirtualPath,
                            _appInfo.PhysicalPath,
                            _appInfo.SiteName,
                            _appInfo.AppDomainName,
                            appName,
                            sessionTags);
                    }
                }
            }
        }

        /// <summary>
        /// The instrumentation string is marshalled to native code as a wide character string
        /// pointer, and the native function reports success as a bool.
        /// </summary>
        private delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)] string instrumentationXml);
    }
}
