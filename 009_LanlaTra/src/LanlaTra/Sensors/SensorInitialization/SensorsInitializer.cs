/*
 * Runs one-time sensor setup from a configuration-and-policy object. Initialize stores that object
 * in the shared SensorsInitState, then initializes data masking, exclusions, the rule map and
 * plugins, protection, activity tracking, optional route discovery and background findings, and
 * finally starts the background jobs and the processing server. When the process runs on .NET
 * Core, in Azure, or not IIS-only, the instrumentation policy is also handed to the native
 * profiler through an exported function. Any failure is logged and rethrown to the caller. The
 * private helpers read the configPolicy field, so they only work after Initialize has assigned it.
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
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess.Reporting;
using LanlaTra.BackgroundJobs;
using LanlaTra.Actions;
using LanlaTra.Exclusions;
using LanlaTra.Protect;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Assess;
namespace LanlaTra.Sensors.SensorInitialization
{
    /// <summary>
    /// This class is responsible for first time setup
    /// </summary>
    public class SensorsInitializer
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Materialized once in the constructor, so the caller's sequence is enumerated only once
        /// and RuleActionMap receives a concrete list.
        /// </summary>
        private readonly List<IDataFlowActionCreator> _dataFlowActionCreators;
        private readonly IApplicationActivityTracker _activityTracker;
        private readonly RouteDiscoveryManager _routeDiscoveryManager;
        private readonly BackgroundFindingsManager _backgroundFindingsManager;
        private readonly IEnumerable<ISensorPlugin> _sensorPlugins;
        /// <summary>
        /// Searched by JobType in SetupAndStartBackgroundJobs; each type is expected to appear at
        /// most once.
        /// </summary>
        private readonly ISensorBackgroundJob[] _sensorBackgroundJobs;
        private readonly SensorsInitState _sensorsInitState;
        /// <summary>
        /// Assigned at the start of Initialize and read by InitializePolicy and
        /// InitializePolicyInProfiler.
        /// </summary>
        private ConfigPolicyDTO configPolicy;
        private readonly AppInfo _appInfo;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly IProtectManager _protectionManager;
        private readonly IExclusionManager _exclusionManager;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly ILanlaTraRuntime _sensorRuntime;
        private readonly IExportsHelper _exportsHelper;
        private readonly IProcessingServerManager _processingServerManager;
        /// <summary>
        /// Signature of the InitializeRejitProfiler method exported by the profiler.
        /// </summary>
        /// <param name="policy">XML Initialization Policy string</param>
        /// <returns>bool initialization success/failure</returns>
        private delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)] string policy);
        /// <summary>
        /// Stays null until InitializePolicyInProfiler resolves it from the profiler's exports.
        /// </summary>
        private InitializeRejitProfilerDelegate InitializeRejitProfiler;

        public SensorsInitializer(IConfiguration config,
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
                                  IProcessingServerManager processingServerManager)
        {
            _configuration = config;
            _dataFlowActionCreators = dataFlowActionCreators.ToList();
            _activityTracker = activityTracker;
            _routeDiscoveryManager = routeDiscoveryManager;
            _backgroundFindingsManager = backgroundFindingsManager;
            _sensorPlugins = sensorPlugins;
            _sensorBackgroundJobs = backgroundJobs;
            _sensorsInitState = sensorInitState;
            _appInfo = appInfo;
            _vulnerabilityReporter = vulnerabilityReporter;
            _dataMaskingManager = dataMaskingManager;
            _protectionManager = protectManager;
            _exclusionManager = exclusionManager;
            _runtimeUtil = runtimeUtil;
            _sensorRuntime = sensorRuntime;
            _exportsHelper = exportsHelper;
            _processingServerManager = processingServerManager;
        }

        /// <summary>
        /// This method does the actual storage of the policy that was attained from the
        /// Teamserver in the event controller.
        /// </summary>
        /// <param name="configPolicy">The ConfigPolicyDTO object holding the configuration and policy</param>
        public void Initialize(ConfigPolicyDTO configPolicy)
        {
            // Is true only when assess and protect are both disabled and inventory is enabled. For
            // example, assess=false, protect=false, inventory=true gives true, while assess=true
            // gives false whatever the other values are. It only selects the wording of the debug
            // message below.
            var isArchivedOrProfilingOnly = _configuration.GetBoolValue("assess.enable") || _configuration.GetBoolValue("protect.enable") || !_configuration.GetBoolValue("inventory.enable") ? false : true;
            this.configPolicy = configPolicy;

            try
            {
                Logging.LogDebug(() => $"Initializing EventController with in {(isArchivedOrProfilingOnly ? "activity" : "full")} mode.");

                _sensorsInitState.Application = _appInfo;
                // Resets the ignore flag, so a state object reused from an earlier run does not
                // keep skipping the application.
                _sensorsInitState.ShouldIgnoreApplication = false;

                var appCreationSettings = this.configPolicy.AppCreationSettings;
                _sensorsInitState.ConfigAndPolicy = this.configPolicy;
                _sensorsInitState.AppCreationSettings = appCreationSettings;
                _sensorsInitState.IsHeaderCheckingEnabled = false;
                // This and the following lines dereference AppCreationSettings. A null value
                // therefore throws a NullReferenceException, which the catch below logs and
                // rethrows.
                _dataMaskingManager.Initialize(configPolicy.AppCreationSettings.DataMaskingSettings);

                // Initialize custom defined Exclusion Rules
                _exclusionManager.Initialize(configPolicy.AppCreationSettings.Exclusions);

                // Must run after configPolicy is assigned. It builds the rule map and may call
                // into the profiler, which can throw and abort the rest of Initialize.
                InitializePolicy();

                _protectionManager.Initialize(
                    configPolicy.Config.Protect, 
                    configPolicy.AppCreationSettings, 
                    configPolicy.Config.SearcherSettings
                );

                // The tracker reads its own settings from the configuration rather than from the
                // policy object.
                _activityTracker.Initialize(_configuration);

                // Once Assess is turned off at runtime, we will no longer need to discover routes
                if (_configuration.GetBoolValue("assess.enable") && _configuration.GetBoolValue("agent.route_coverage.enable"))
                {
                    // Route discovery starts only when both assess and route coverage are enabled.
                    _routeDiscoveryManager.Initialize();
                }

                _backgroundFindingsManager.Initialize();

                // Starts periodic cleanup in the reporter; the timer keeps running independently
                // of the steps that follow.
                _vulnerabilityReporter.StartCleanupTimer();

                // Runs last, so background jobs only start once every manager above has been
                // initialized.
                SetupAndStartBackgroundJobs();
            }
            catch (Exception e)
            {
                // ToString includes the stack trace. The bare throw then rethrows the original
                // exception with its stack intact.
                Logging.LogError(e.ToString());
                // pass up to the caller, since if we don't know what went wrong we can't recover
                throw;
            }
        }

        private void InitializePolicy()
        {
            // Logged unconditionally; nothing in this method checks an archived state.
            Logging.LogInfo(() => "Application is NOT archived. Proceeding with analysis.");

            // Create a set of SigRules from the SigRulesPolicy, which is parsed from the SIGRULE policy element
            var rules = PolicyParser.CreateSigRulesFromPolicy(configPolicy.Policy);

            // Create a new RuleActionMap. RuleActionMap maps a SigRule to an IDataFlowAction
            _sensorsInitState.RuleActionMap = new RuleActionMap(rules.SigRules, _dataFlowActionCreators);

            // Rules are only pruned against the configuration and app settings when assess is
            // enabled. Otherwise the full set parsed from the policy remains mapped.
            if (_configuration.GetBoolValue("assess.enable"))
            {
                _sensorsInitState.RuleActionMap.DisableRules(_configuration, configPolicy.AppCreationSettings);
            }

            // The cache is set up before the plugins are initialized, in case a plugin's setup
            // depends on it.
            PropAndFieldInfoCache.Initialize();
            foreach (var plugin in _sensorPlugins)
            {
                plugin.Initialize();
            }

            // The same condition chooses SendServerActivity in SetupAndStartBackgroundJobs. Only
            // IIS-only hosting on the full framework skips handing the policy to the profiler.
            if (_runtimeUtil.NetCore || _runtimeUtil.AzureEnvironment || !_runtimeUtil.IisOnly)
            {
                // On CLR 2 this only logs an error and does not throw, so Initialize goes on
                // without profiler policy.
                if (_sensorRuntime.IsClr2)
                {
                    // No profiler for CLR 2, so we can't do anything here
                    Logging.LogError("Telrario.NET is not supported for .NET 3.5 in container/Azure mode. This process will not be instrumented.");
                }
                else
                {
                    InitializePolicyInProfiler();
                }
            }
        }

        private void InitializePolicyInProfiler()
        {
            // The profiler library path depends on process bitness. A 64-bit process reads
            // profiler64_path, and any other process reads profiler32_path.
            try
            {
                // get the profiler export by using the profiler path from the configuration
                var profilerApiPath = _runtimeUtil.X64BitProcess
                    ? _configuration.GetStringValue("agent.dotnet.secret.profiler64_path")
                    : _configuration.GetStringValue("agent.dotnet.secret.profiler32_path");

                // The export is looked up by the name "InitializeRejitProfiler" taken from nameof,
                // so renaming this field changes the symbol that is requested.
                InitializeRejitProfiler = _exportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(profilerApiPath, nameof(InitializeRejitProfiler));
            }
            catch (Exception e)
            {
                Logging.LogError(
                    $"{nameof(SensorsInitializer)}.{nameof(InitializePolicyInProfiler)}: Could not initialize profiler. {e}");
                // Rethrown after logging; the catch in Initialize then logs the exception again
                // and rethrows it to the caller.
                throw;
            }

            Logging.LogDebug(() =>
                $"{nameof(InitializePolicyInProfiler)}: {nameof(InitializeRejitProfilerDelegate)} successfully populated, calling {nameof(InitializeRejitProfiler)}.");

            // The native side receives one UTF-16 string: the instrumentation policy directly
            // followed by the configuration XML built from the current configuration.
            var result = InitializeRejitProfiler(configPolicy.InstrumentationPolicy + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_configuration));
            Logging.LogDebug(() => $"{nameof(SensorsInitializer)}.{nameof(InitializePolicyInProfiler)} {nameof(InitializeRejitProfiler)} result: {result}");

            // A false result from the profiler is turned into a ReJitInitializationException,
            // which stops Initialize.
            if (!result)
            {
                throw new ReJitInitializationException($"{nameof(InitializePolicyInProfiler)} ReJIT failed. Check profiler logs for ReJIT errors.");
            }
        }

        private void SetupAndStartBackgroundJobs()
        {
            // The order of this list is the order in which jobs are added to the background
            // thread.
            var jobTypesThatShouldBeStarted = new List<SensorBackgroundJobType>();

            var assessEnabled = _configuration.GetBoolValue("assess.enable");
            var protectEnabled = _configuration.GetBoolValue("protect.enable");
            var inventoryEnabled = _configuration.GetBoolValue("inventory.enable");

            // When any one of the three features is enabled, the same nine job types are
            // scheduled. When all three are disabled, only the environment-dependent job below is
            // added.
            if (assessEnabled || protectEnabled || inventoryEnabled)
            {
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.MessageQueue);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendApplicationActivity);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendObservedRoutes);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendApplicationUpdate);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.GetLibrariesFromProfiler);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.ConfigUpdateCheck);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.CleanupSampling);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendBackgroundFindingsJob);
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendApplicationInventory);
            }

            if (assessEnabled)
            {
                // Possible security controls are only reported when assess is enabled.
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendPossibleSecurityControls);
            }

            // Exactly one of SendServerActivity and SendRemoteStatus is scheduled, chosen by the
            // same environment test used in InitializePolicy.
            if (_runtimeUtil.NetCore || _runtimeUtil.AzureEnvironment || !_runtimeUtil.IisOnly)
            {
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendServerActivity);
            }
            else
            {
                jobTypesThatShouldBeStarted.Add(SensorBackgroundJobType.SendRemoteStatus);
            }

            foreach (var jobType in jobTypesThatShouldBeStarted)
            {
                // SingleOrDefault throws InvalidOperationException if two registered jobs share a
                // type. A missing job only logs a warning and is skipped.
                var job = _sensorBackgroundJobs.SingleOrDefault(ux => ux.JobType == jobType);
                if (job == null)
                {
                    Logging.LogWarning($"Could not resolve background job {jobType}");
                    continue;
                }

                SensorBackgroundThread.AddJob(job);
            }

            // Started only after every job has been added.
            SensorBackgroundThread.StartThread();
            _processingServerManager.StartProcessing();

            // give ourselves an opportunity to shut down the processing server
            AppDomain.CurrentDomain.DomainUnload += ShutdownProcessing;
        }

        /// <summary>
        /// Runs when the current AppDomain unloads and stops the processing server started above.
        /// </summary>
        private void ShutdownProcessing(object sender, EventArgs args)
        {
            _processingServerManager.Shutdown();
        }
    }
}
