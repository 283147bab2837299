/*
 * Brings the sensor components up in a fixed order once server features, application settings and
 * policy are known. Data masking, exclusions and protect are configured from the application's
 * settings; protect also uses the server's protect feature settings. Activity tracking, background
 * findings and the vulnerability cleanup timer come next. Route-discovery tasks are queued in the
 * background only when assess and route coverage are both enabled. The action map is then built
 * from the policy, each sensor plugin is initialized, and the configuration change tracker is
 * started last.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess;
using LanlaTra.Assess.Reporting;
using LanlaTra.Configurations;
using LanlaTra.Exclusions;
using LanlaTra.Model;
using LanlaTra.Policy;
using LanlaTra.Protect;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;

#nullable enable

namespace LanlaTra.Startup
{
	public class ComponentInitializer : IComponentInitializer
	{
		readonly IConfiguration _config;
		readonly IDataMaskingManager _dataMaskingManager;
		readonly IExclusionManager _exclusionManager;
		readonly IProtectManager _protectManager;
		readonly IApplicationActivityTracker _applicationActivityTracker;
		readonly IBackgroundFindingsManager _backgroundFindingsManager;
		readonly IVulnerabilityReporter _vulnerabilityReporter;
		readonly ISensorsConfigurationChangeTracker _sensorsConfigurationChangeTracker;
		readonly IActionMapCreator _actionMapCreator;
		/// <summary>
		/// Every registered plugin is initialized, in enumeration order, after the action map is
		/// set up.
		/// </summary>
		readonly IEnumerable<ISensorPlugin> _sensorPlugins;
		readonly IThreadPoolWrap _threadPool;
		/// <summary>
		/// These tasks are used only when both assess and route coverage are enabled.
		/// </summary>
		readonly IEnumerable<IDiscoverRoutesTask> _discoverRoutesTasks;

		public ComponentInitializer(
			IConfiguration config,
			IDataMaskingManager dataMaskingManager,
			IExclusionManager exclusionManager,
			IProtectManager protectManager,
			IApplicationActivityTracker applicationActivityTracker,
			IBackgroundFindingsManager backgroundFindingsManager,
			IVulnerabilityReporter vulnerabilityReporter,
			ISensorsConfigurationChangeTracker sensorsConfigurationChangeTracker,
			IActionMapCreator actionMapCreator,
			IEnumerable<ISensorPlugin> sensorPlugins,
			IThreadPoolWrap threadPool,
			IEnumerable<IDiscoverRoutesTask> discoverRoutesTasks)
		{
			_config = config;
			_dataMaskingManager = dataMaskingManager;
			_exclusionManager = exclusionManager;
			_protectManager = protectManager;
			_applicationActivityTracker = applicationActivityTracker;
			_backgroundFindingsManager = backgroundFindingsManager;
			_vulnerabilityReporter = vulnerabilityReporter;
			_sensorsConfigurationChangeTracker = sensorsConfigurationChangeTracker;
			_actionMapCreator = actionMapCreator;
			_sensorPlugins = sensorPlugins;
			_threadPool = threadPool;
			_discoverRoutesTasks = discoverRoutesTasks;
		}

		/// <summary>
		/// With nullable annotations on, all three arguments are non-nullable; a null one fails at
		/// its first dereference.
		/// </summary>
		public void Initialize(ServerFeatureConfig featureConfig, AppCreationSettings appCreationSettings, AgentPolicy policy)
		{
			_dataMaskingManager.Initialize(appCreationSettings.DataMaskingSettings);
			_exclusionManager.Initialize(appCreationSettings.Exclusions);

			// The server-side protect feature settings are wrapped here and combined with the
			// application's protect settings.
			var protectSettings = new ProtectSettings(featureConfig.Features.Protect);
			_protectManager.Initialize(protectSettings, appCreationSettings.Protect);

			_applicationActivityTracker.Initialize(_config);
			_backgroundFindingsManager.Initialize();
			_vulnerabilityReporter.StartCleanupTimer();

			// Both flags must be true; if either is false, route discovery is not started during
			// initialization.
			if (_config.GetBoolValue("assess.enable")
				&& _config.GetBoolValue("agent.route_coverage.enable"))
			{
				foreach (var discoveryStartupTask in _discoverRoutesTasks)
				{
					// Queued rather than run inline, so each Init runs in parallel with the rest
					// of Initialize, and this method does not wait for it or see its exceptions.
					_threadPool.QueueUserWorkItem(() => 
					{ 
						discoveryStartupTask.Init(); 
					});
				}
			}

			// The action map is built before the plugins are initialized.
			_actionMapCreator.SetupMap(policy);

			foreach (var sensorPlugin in _sensorPlugins)
			{
				sensorPlugin.Initialize();
			}

			// Started after every component above has been initialized.
			_sensorsConfigurationChangeTracker.Start();
		}
	}
}
