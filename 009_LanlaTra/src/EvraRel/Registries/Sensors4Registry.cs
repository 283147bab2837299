/*
 * Registers with a DryIoc container the services used on the full .NET Framework, from system
 * wrappers and runtime details through data-flow, sensor plugins, reporting and protection helpers
 * to route discoverers for the web frameworks found. Registration only records how to build each
 * service, so a delegate may resolve a service that is registered further down. Services marked
 * Singleton share one instance per container; those given no reuse follow the container's default.
 */
using DalteNo;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Actions;
using LanlaTra.Model.Trace;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using EvraRel.Assess.DataFlow;
using EvraRel.RouteCoverage;
using LanlaTraNetFramework.Abstractions;
using LanlaTraNetFramework.RouteCoverage;
using LanlaTraNetFramework.Sensors;
using LanlaTraNetFramework.Sensors.DataFlow.Protect;
using DalteNo.DryIoc.Extensions;

namespace EvraRel.Registries
{
    public partial class Sensors4Registry : IContainerRegistry
    {
        public void Register(DryIoc.IRegistrator container)
        {
            //Common
            container.Register<IRuntimeUtil, RuntimeUtil>(DryIoc.Reuse.Singleton);
            container.Register<IEnvironment, EnvironmentWrap>(DryIoc.Reuse.Singleton);
            // No reuse argument is passed for these wrappers, so they follow the container's
            // default reuse rather than Singleton.
            container.Register<IFile, FileWrap>();
            container.Register<IProcess, ProcessWrap>();
            container.Register<IRegistry, RegistryWrap>(DryIoc.Reuse.Singleton);
            container.Register<IThreadPool, ThreadPoolWrap>(DryIoc.Reuse.Singleton);
            container.Register<IDnsWrap, DnsWrap>();
            container.Register<ITelrarioDirectoryProvider>(DryIoc.Made.Of(() => new TelrarioDirectoryProvider(DryIoc.Arg.Of<IEnvironment>(), DryIoc.Arg.Of<IRuntimeUtil>())), DryIoc.Reuse.Singleton);
            // The runtime is built from IHttpRuntime at resolve time, which works although
            // IHttpRuntime is registered below. The CLR2, protect-context and config-mode flags
            // are fixed to false, true and false.
            container.RegisterDelegate<ILanlaTraRuntime>(r =>
            {
                var httpRuntime = r.Resolve<IHttpRuntime>();
                var isClr2 = false;
                var protectContextInitialized = true;
                var runningInConfigMode = false;
                var targetFramework = httpRuntime.TargetFramework;
                var iisVersion = httpRuntime.IISVersion;
                // A null IIS version gives a null string here rather than an exception.
                var iisVersionNumeric = iisVersion?.ToString();
                return new LanlaTraRuntime(isClr2, protectContextInitialized, runningInConfigMode, targetFramework, iisVersionNumeric);
            });
            container.Register<IHttpRuntime, HttpRuntime>();

            container.Register<IThreadContextMap, LocalClient.Model.ThreadContextMap>(DryIoc.Reuse.Singleton);
            container.Register<IStackTraceDictionary, LocalClient.Model.StackTraceDictionary>(DryIoc.Reuse.Singleton);

            //aspNet
            container.Register<IDataFlowActionCreator, SensorsNetFramework.Assess.DataFlow.NetFrameworkDataFlowActionCreator>(DryIoc.Reuse.Singleton);
            container.Register<IDataFlowActionCreator, Clr4DataFlowActionCreator>(DryIoc.Reuse.Singleton);
            container.Register<IAspnetSensorPlugin, AspnetSensorPlugin>(DryIoc.Reuse.Singleton);
            // Each ISensorPlugin delegate resolves the singleton plugin, so one instance serves
            // both its own interface and ISensorPlugin.
            container.RegisterDelegate<ISensorPlugin>(r => r.Resolve<IAspnetSensorPlugin>());
            container.Register<ISignalRSensorPlugin, SignalRSensorPlugin>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<ISensorPlugin>(r => r.Resolve<ISignalRSensorPlugin>());
            container.Register<IAssessContext, ThreadStaticAssessContext>(DryIoc.Reuse.Singleton);
            container.Register<IRequestContext, ThreadStaticRequestContext>(DryIoc.Reuse.Singleton);
            container.Register<LanlaTra.Assess.Reporting.IVulnerabilityHeaderHelper, SensorsNetFramework.Assess.Reporting.AspnetVulnerabilityHeaderHelper>();

            //aspNet protect
            container.Register<LanlaTra.Protect.IAnalysisCache, LanlaTra.Protect.DisabledAnalysisCache>(DryIoc.Reuse.Singleton);
            container.Register<NetFrameworkCsrfRequestHandler>(DryIoc.Reuse.Transient);
            container.Register<LanlaTra.Protect.Rules.Csrf.CsrfHelper>(DryIoc.Reuse.Singleton);

            //Register route coverage discoverers
            RegisterSupportedMvcFrameworks(container);
        }


        private static void RegisterSupportedMvcFrameworks(DryIoc.IRegistrator container)
        {
            // The helper registers the shared discoverers itself and returns framework names; only
            // the two names below add a framework-specific discoverer.
            var frameworks = RouteAnalysisHelper.RegisterCommonRouteDiscoverers(container);

            foreach (var framework in frameworks)
            {
                switch (framework)
                {
                    case "ASP.NET MVC":
                        container.Register<IRouteDiscoverer, MvcRouteDiscoverer>(DryIoc.Reuse.Singleton);
                        break;
                    case "ASP.NET Web Api":
                        container.Register<IRouteDiscoverer, WebApiRouteDiscoverer>(DryIoc.Reuse.Singleton);
                        break;
                    // Any other name needs nothing extra, and continue just moves on to the next
                    // framework.
                    default:
                        continue;
                }
            }
        }
    }
}
