/*
 * An Autofac module for the agent explorer context. It first includes everything IpcModule
 * registers, then registers AgentExplorerStatistics as one shared instance. It then wraps eight
 * service interfaces with agent-explorer decorators.
 */
using Autofac;
using LanlaTra.Diagnostics;
using LanlaTra.Diagnostics.Interceptors;
using LanlaTra.Ipc.AutoFac;
using LanlaTra.Model;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.SCA;
using LanlaTra.Tray;

namespace LanlaTra.Registries
{
    /// <summary>
    ///     Register sensor assemblies inside the context of the agent explorer
    /// </summary>
    public class IpcRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Nesting the module here means loading IpcRegistry alone is enough to get the IPC
            // registrations too.
            builder.RegisterModule<IpcModule>();

            // SingleInstance gives one object for the container's lifetime, so every component
            // resolving AgentExplorerStatistics receives the same instance.
            builder.RegisterType<AgentExplorerStatistics>().SingleInstance().AsSelf();
            // When one of these interfaces is resolved, Autofac builds the registered
            // implementation and passes it into the matching decorator, so callers receive the
            // decorator.
            builder.RegisterDecorator<AgentExplorerApplicationActivityTrackerDecorator, IApplicationActivityTracker>();
            builder.RegisterDecorator<AgentExplorerAssemblyTrackerDecorator        , IAssemblyTracker               >();
            builder.RegisterDecorator<AgentExplorerObservedRouteReporterDecorator  , IObservedRouteReporter        >();
            builder.RegisterDecorator<AgentExplorerProtectSampleRecorderDecorator  , IProtectSampleRecorder        >();
            builder.RegisterDecorator<AgentExplorerProtectHookBuilderDecorator     , IProtectHookBuilder           >();
            builder.RegisterDecorator<AgentExplorerAttackListenerDecorator         , IAttackListener               >();
            builder.RegisterDecorator<AgentExplorerDiscoveredRouteRepositoryDecorator, IDiscoveredRouteRepository  >();
            builder.RegisterDecorator<AgentExplorerVulnerabilitySubmitterDecorator , IVulnerabilityReporter        >();
        }
    }
}
