/*
 * Registers the IPC module, one shared statistics object and decorators around eight agent
 * services within an Autofac module.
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

namespace LanlaTra.Registries
{
    public class IpcRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<IpcModule>();

            // SingleInstance gives one object per container, so every consumer that resolves it
            // shares the same instance and its state.
            builder.RegisterType<AgentExplorerStatistics>().AsSelf().SingleInstance();

            // Autofac applies a decorator on resolve by wrapping whatever registration of the
            // interface already exists. Each line here targets a different interface, so their
            // order does not matter.
            builder.RegisterDecorator<AgentExplorerDiscoveredRouteRepositoryDecorator, IDiscoveredRouteRepository>();
            builder.RegisterDecorator<AgentExplorerApplicationActivityTrackerDecorator, IApplicationActivityTracker>();
            builder.RegisterDecorator<AgentExplorerProtectHookBuilderDecorator, IProtectHookBuilder>();
            builder.RegisterDecorator<AgentExplorerProtectSampleRecorderDecorator, IProtectSampleRecorder>();
            builder.RegisterDecorator<AgentExplorerVulnerabilitySubmitterDecorator, IVulnerabilitySubmitter>();
            builder.RegisterDecorator<AgentExplorerObservedRouteReporterDecorator, IObservedRouteReporter>();
            builder.RegisterDecorator<AgentExplorerAssemblyTrackerDecorator, IAssemblyTracker>();
            builder.RegisterDecorator<AgentExplorerAttackListenerDecorator, IAttackListener>();
        }
    }
}
