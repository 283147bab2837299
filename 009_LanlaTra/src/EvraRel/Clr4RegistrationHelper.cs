/*
 * Fills the shared DryIoc container with the full .NET Framework service graph: wrappers over the
 * registry, environment, files and thread pool, a runtime description, data-flow action creators,
 * sensor plugins, keyed background jobs, configuration, protect logging and route discoverers.
 * CreateServiceRegistrations is the only entry point, and it writes into
 * DependencyInjection.UnsealedContainer. Services it registers can only be resolved from that
 * container after it has run. Route discoverers are added through a helper just before
 * RouteDiscoveryManager.
 */
using DalteNo;
using DalteNo.Wrappers;
using LanlaTra;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using ZalriDex.Model;
using LanlaTra;
using LanlaTra.DataFlow;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Model.Sampling;
using LanlaTra.Model.Trace;
using LanlaTra.Plugins.Rasp;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.ApplicationActivity;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.SensorInitialization;
using LanlaTra.WebModule;
using SelmeVo.DataStructures;
using SelmeVo.IO;
using EvraRel.DataFlow;
using EvraRel.RouteCoverage;
using EvraRel.Rasp;
using DryIoc;

namespace EvraRel
{
	public static class Clr4RegistrationHelper
	{

		public static void CreateServiceRegistrations()
		{
			var container = DependencyInjection.UnsealedContainer;

            container.Register<IDataStructureFactory, DataStructureFactory>(Reuse.Singleton);

            container.Register<IRegistry, RegistryWrap>(Reuse.Singleton);
			container.Register<IEnvironment, EnvironmentWrap>(Reuse.Singleton);
			// No reuse argument is passed, so FileWrap takes the container's default reuse rather
			// than being a singleton like its neighbours.
			container.Register<IFile, FileWrap>();
			container.Register<IThreadPool, ThreadPoolWrap>(Reuse.Singleton);
			// The runtime flags are fixed for full framework outside a container. The data
			// directory is computed from the resolved IEnvironment each time this delegate runs.
			container.RegisterDelegate(x => (ILanlaTraRuntime)new LanlaTraRuntime(
				isDotnetCore: false,
				isFullFramework: true,
				isContainer: false, 
				dataDirectory: TelrarioDirectories.GetDataDirectory(x.Resolve<IEnvironment>())));

			container.Register<IThreadContextMap, ThreadContextMap>(Reuse.Singleton);
			container.Register<IStackTraceDictionary, StackTraceDictionary>(Reuse.Singleton);
            // Two implementations share one service type without keys. Under DryIoc's default
            // rules both are kept, and resolving IDataFlowActionCreator as a collection yields
            // both.
            container.Register<IDataFlowActionCreator, NetFrameworkDataFlowActionCreator>(Reuse.Singleton);
            container.Register<IDataFlowActionCreator, Clr4DataFlowActionCreator>(Reuse.Singleton);

            // All five plugins are registered under ISensorPlugin with no key, so they are told
            // apart only when resolved as a collection.
            container.Register<ISensorPlugin, EventControllerCommon>(Reuse.Singleton);
			container.Register<ISensorPlugin, LanlaTra.Sensors.Rasp.RaspEventController>(Reuse.Singleton);
			container.Register<ISensorPlugin, AspnetSensorPlugin>(Reuse.Singleton);
			container.Register<ISensorPlugin, SignalRSensorPlugin>(Reuse.Singleton);
			container.Register<ISensorPlugin, ComponentDetectionSensorPlugin>(Reuse.Singleton);

			container.Register<SensorsInitializer>(Reuse.Singleton);
			container.Register<ApplicationActivityTracker>(Reuse.Singleton);
			
			container.Register<IFindingHelper, FindingHelper>(Reuse.Singleton);

			// Transient, unlike the surrounding singletons, so every resolve builds a new handler.
			container.Register<ResponseAnalysisHandler>(Reuse.Transient);

			container.Register<IAssessContext, ThreadStaticAssessContext>(Reuse.Singleton);
			container.Register<IRequestContext, ThreadStaticRequestContext>(Reuse.Singleton);

			container.Register<IAgentContext, AgentContext>(Reuse.Singleton);

			// Every job shares the SensorBackgroundJob service type and is told apart by its
			// SensorBackgroundJobType key.
			container.Register<SensorBackgroundJob, LanlaTra.Client.MessageQueue>(Reuse.Singleton, serviceKey: SensorBackgroundJobType.SendTraces);
			container.Register<SensorBackgroundJob, SendApplicationActivityJob>(Reuse.Singleton, serviceKey: SensorBackgroundJobType.SendApplicationActivity);
			container.Register<SensorBackgroundJob, SendApplicationUpdateJob>(Reuse.Singleton, serviceKey: SensorBackgroundJobType.SendApplicationUpdate);
			container.Register<SensorBackgroundJob, GetLibrariesFromProfilerJob>(Reuse.Singleton, serviceKey: SensorBackgroundJobType.GetLibrariesFromProfiler);
			// This job comes from a static factory instead of container construction. The
			// singleton reuse means the factory is called at most once for this container.
			container.RegisterDelegate<SensorBackgroundJob>(r => RequestSampling.GetCleanupMapJob(), Reuse.Singleton, serviceKey: SensorBackgroundJobType.CleanupMap);
			container.Register<SensorBackgroundJob, ConfigUpdateCheckJob>(Reuse.Singleton, serviceKey: SensorBackgroundJobType.SettingsUpdateCheck);
			container.Register<SensorBackgroundJob, SendRemoteStatusJob>(Reuse.Singleton, serviceKey: SensorBackgroundJobType.SendRemoteStatus);
			container.Register<SensorBackgroundJob, SendPotentialControlsJob>(Reuse.Singleton, serviceKey: SensorBackgroundJobType.SendPotentialControls);

			// Config is not built by the container: this delegate hands back the static
			// Config.Instance. IConfig on the next line forwards to this same registration.
			container.RegisterDelegate(r => DalteNo.CommonConfig.Config.Instance);
			container.RegisterDelegate<IConfig>(x => x.Resolve<Config>());

			container.Register<LanlaTra.Sensors.SensorsInitState>(Reuse.Singleton);

			container.Register<IAnalysisCache, MemoryCacheAnalysisCache>(Reuse.Singleton);
			container.Register<SecurityFileLogger>(Reuse.Singleton);
			container.Register<IProtectLogsManager, ProtectLogsManager>(Reuse.Singleton);
			container.Register<SyslogLogger>(Reuse.Singleton);

			container.Register<RaspManager>(Reuse.Singleton);

			RegisterRouteDiscoverers(container);
			container.Register<RouteDiscoveryManager>(Reuse.Singleton);
		}

		/// <summary>
		/// RouteAnalysisHelper registers the shared discoverers and returns their names. An exact,
		/// case-sensitive match on a name adds the MVC or Web API discoverer. Any other name is
		/// ignored.
		/// </summary>
		private static void RegisterRouteDiscoverers(IContainer container)
		{
			foreach (var discovererName in RouteAnalysisHelper.RegisterCommonRouteDiscoverers(container))
			{
				switch (discovererName)
				{
					case "ASP.NET MVC":
						container.Register<IRouteDiscoverer, MvcRouteDiscoverer>(Reuse.Singleton);
						break;
					case "ASP.NET Web Api":
						container.Register<IRouteDiscoverer, WebApiRouteDiscoverer>(Reuse.Singleton);
						break;
				}
			}

		}
	}
}
