/*
 * Runs the sensor startup sequence, calling each injected component in a fixed order. Data masking
 * and exclusions come from the app creation settings, protect from server or default settings, and
 * activity tracking and background findings follow. Route discovery is then queued if enabled, and
 * the action map is built from the policy. Next come each sensor plugin and the experiment logger.
 * The change tracker and effective config reporter start last, and the constructor only stores its
 * dependencies.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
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
using LanlaTra.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Startup
{
	public class ComponentInitializer : IComponentInitializer
	{
		private readonly IConfiguration _config;
		private readonly IDataMaskingManager _dataMaskingManager;
		private readonly IExclusionManager _exclusionManager;
		private readonly IProtectManager _protectManager;
		private readonly IApplicationActivityTracker _applicationActivityTracker;
		private readonly IBackgroundFindingsManager _backgroundFindingsManager;
		private readonly ISensorsConfigurationChangeTracker _sensorsConfigurationChangeTracker;
		private readonly IEffectiveConfigReporter _effectiveConfigReporter;
		private readonly IActionMapCreator _actionMapCreator;
		private readonly IEnumerable<ISensorPlugin> _sensorPlugins;
		private readonly IThreadPoolWrap _threadPool;
		private readonly IEnumerable<IDiscoverRoutesTask> _discoverRoutesTasks;
		private readonly IExperimentLogger _experimentLogger;

		public ComponentInitializer(IConfiguration config, IDataMaskingManager dataMaskingManager,
			IExclusionManager exclusionManager,
			IProtectManager protectManager,
			IApplicationActivityTracker applicationActivityTracker,
			IBackgroundFindingsManager backgroundFindingsManager,
			ISensorsConfigurationChangeTracker sensorsConfigurationChangeTracker,
			IEffectiveConfigReporter effectiveConfigReporter, IActionMapCreator actionMapCreator,
			IEnumerable<ISensorPlugin> sensorPlugins, IThreadPoolWrap threadPool,
			IEnumerable<IDiscoverRoutesTask> discoverRoutesTasks, IExperimentLogger experimentLogger)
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

		public void Initialize(ServerFeatureConfig featureConfig, AppCreationSettings appCreationSettings,
			AgentPolicy policy)
		{
			// appCreationSettings is dereferenced here with no null check, so callers must supply
			// it, while featureConfig may be null.
			_dataMaskingManager.Initialize(appCreationSettings.DataMaskingSettings);
			_exclusionManager.Initialize(appCreationSettings.Exclusions);

			// We are on an old server, populate protect settings with defaults
			if (featureConfig?.Features?.Protect == null)
			{
				// The null-conditional chain means a null featureConfig or Features also lands
				// here, and both branches pass the same appCreationSettings.Protect, so only the
				// server-side source differs.
				var protectSettings = new ProtectSettings(null);
				_protectManager.Initialize(protectSettings, appCreationSettings.Protect);
			}
			else
			{
				var protectSettings = new ProtectSettings(featureConfig.Features.Protect);
				_protectManager.Initialize(protectSettings, appCreationSettings.Protect);
			}

			_applicationActivityTracker.Initialize(_config);
			_backgroundFindingsManager.Initialize();

			// Discovery runs only when both flags are true. Each task's Init is queued on the
			// thread pool rather than awaited, so discovery may still be running after Initialize
			// returns.
			if (_config.GetBoolValue("assess.enable") &&
			    _config.GetBoolValue("agent.route_coverage.enable"))
			{
				foreach (var discoveryStartupTask in _discoverRoutesTasks)
				{
					// The lambda captures the foreach variable, which C# scopes per iteration, so
					// each work item calls Init on its own task.
					_threadPool.QueueUserWorkItem(() => discoveryStartupTask.Init());
				}
			}

			_actionMapCreator.SetupMap(policy);

			foreach (var sensorPlugin in _sensorPlugins)
			{
				sensorPlugin.Initialize();
			}

			_experimentLogger.Log();
			
			// Both trackers start after every component above has been initialized, and the
			// tracker receives the same featureConfig and appCreationSettings used for that setup.
			_sensorsConfigurationChangeTracker.Start(featureConfig, appCreationSettings);
			_effectiveConfigReporter.Start();
		}
	}
}
