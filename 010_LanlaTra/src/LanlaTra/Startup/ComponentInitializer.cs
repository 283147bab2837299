/*
 * Runs the sensor's startup initialization once the server has answered app creation, in a fixed
 * sequence. Data masking and exclusion rules come from the app creation settings, and protect is
 * set up only when the server feature config carries protect settings. Activity tracking,
 * background findings, route discovery (queued to the thread pool), the action map and each sensor
 * plugin follow. Initialize ends by running the experiment hook, then starting the configuration
 * change tracker and the effective config reporter. All collaborators arrive through the
 * constructor and are only used inside Initialize.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Wrappers;
using LanlaTra.Assess;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Product.Shared.Reporting;
using System;
using System.Collections.Generic;

namespace LanlaTra.Startup
{
    /// <summary>Initializes components</summary>
    public class ComponentInitializer : IComponentInitializer
    {
        /// <summary>
        /// Used in two ways: its two flags decide whether route discovery runs, and the whole
        /// object is handed to the activity tracker.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectManager _protectManager;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IBackgroundFindingsManager _backgroundFindingsManager;
        private readonly ISensorsConfigurationChangeTracker _sensorsConfigurationChangeTracker;
        private readonly IEffectiveConfigReporter _effectiveConfigReporter;
        private readonly IActionMapCreator _actionMapCreator;
        /// <summary>
        /// Enumerated once per Initialize call; an empty sequence simply means no plugin is
        /// initialized.
        /// </summary>
        private readonly IEnumerable<Instrumentation.ISensorPlugin> _sensorPlugins;
        private readonly IThreadPoolWrap _threadPool;
        /// <summary>
        /// Each task is queued as its own thread pool work item and is not awaited.
        /// </summary>
        private readonly IEnumerable<IDiscoverRoutesTask> _discoverRoutesTasks;
        private readonly IExperimentLogger _experimentLogger;

        /// <summary>Constructor</summary>
        /// <param name="config">Telrario configuration</param>
        /// <param name="dataMaskingManager">Data masking rule manager</param>
        /// <param name="exclusionManager">Exclusion rule manager</param>
        /// <param name="protectManager">Protect manager</param>
        /// <param name="applicationActivityTracker">Application activity tracking</param>
        /// <param name="backgroundFindingsManager">Manager for background findings</param>
        /// <param name="sensorsConfigurationChangeTracker">Listens for Teamserver app startup response, and checks for configuration changes</param>
        /// <param name="effectiveConfigReporter">Reports the sensor's effective configuration (legacy support)</param>
        /// <param name="actionMapCreator">Creates the Action Map</param>
        /// <param name="sensorPlugins">Sensor plugins</param>
        /// <param name="threadPool">Thread pool</param>
        /// <param name="discoverRoutesTasks">Task to discover routes.</param>
        /// <param name="experimentLogger">Handles experimental code during startup</param>
        public ComponentInitializer(
            IConfiguration config,
            IDataMaskingManager dataMaskingManager,
            IExclusionManager exclusionManager,
            IProtectManager protectManager,
            IApplicationActivityTracker applicationActivityTracker,
            IBackgroundFindingsManager backgroundFindingsManager,
            ISensorsConfigurationChangeTracker sensorsConfigurationChangeTracker,
            IEffectiveConfigReporter effectiveConfigReporter,
            IActionMapCreator actionMapCreator,
            IEnumerable<Instrumentation.ISensorPlugin> sensorPlugins,
            IThreadPoolWrap threadPool,
            IEnumerable<IDiscoverRoutesTask> discoverRoutesTasks,
            IExperimentLogger experimentLogger
            )
        {
            _config = config;
            _dataMaskingManager = dataMaskingManager;
            _exclusionManager = exclusionManager;
            _protectManager = protectManager;
            _applicationActivityTracker = applicationActivityTracker;
            _backgroundFindingsManager = backgroundFindingsManager;
            _sensorsConfigurationChangeTracker = sensorsConfigurationChangeTracker;
            _effectiveConfigReporter = effectiveConfigReporter;
            _actionMapCreator = actionMapCreator;
            _sensorPlugins = sensorPlugins;
            _threadPool = threadPool;
            _discoverRoutesTasks = discoverRoutesTasks;
            _experimentLogger = experimentLogger;
        }

        /// <summary>Initializes the supplied components</summary>
        /// <param name="featureConfig">Server response to app creation including features config</param>
        /// <param name="appCreationSettings">Server response to app creation</param>
        /// <param name="policy">Agent policy</param>
        public void Initialize(
            ServerFeatureConfig featureConfig,
            AppCreationSettings appCreationSettings,
            AgentPolicy policy)
        {
            // appCreationSettings must be non-null: these first two calls dereference it directly,
            // so a null argument throws here before anything else is initialized.
            _dataMaskingManager.Initialize(appCreationSettings.DataMaskingSettings);
            _exclusionManager.Initialize(appCreationSettings.Exclusions);

            // The null-conditional skips protect entirely when Features is null or Protect is
            // missing, leaving the protect manager uninitialized. Otherwise the server-side
            // feature settings are wrapped in ProtectSettings and paired with the app-level
            // protect settings.
            if (featureConfig.Features?.Protect != null)
            {
                var protect = featureConfig.Features.Protect;
                ProtectSettings protectSettings = new ProtectSettings(protect);
                _protectManager.Initialize(protectSettings, appCreationSettings.Protect);
            }

            _applicationActivityTracker.Initialize(_config);
            _backgroundFindingsManager.Initialize();

            // Both flags must be true. For example, assess.enable true with
            // agent.route_coverage.enable false queues nothing. Each Init runs on a pool thread,
            // so Initialize moves on without waiting and route discovery may still be running
            // during the later steps. The foreach variable is fresh on each iteration, so each
            // lambda calls its own task's Init.
            if (_config.GetBoolValue("assess.enable") && _config.GetBoolValue("agent.route_coverage.enable"))
            {
                foreach (var discoveryStartupTask in _discoverRoutesTasks)
                {
                    _threadPool.QueueUserWorkItem(() => discoveryStartupTask.Init());
                }
            }

            // Built from the policy passed in, before any plugin is initialized and before the
            // change tracker starts.
            _actionMapCreator.SetupMap(policy);

            foreach (var plugin in _sensorPlugins)
            {
                plugin.Initialize();
            }

            _experimentLogger.Log();

            // Listen for any new rule updates
            _sensorsConfigurationChangeTracker.Start(featureConfig, appCreationSettings);

            // Started last, after every other component has been initialized and the change
            // tracker is listening.
            _effectiveConfigReporter.Start();
        }
    }
}
