/*
 * Autofac module that registers the IPC module, one shared diagnostics statistics object, and
 * eight decorators that each wrap an agent service interface. The decorators only wrap, so each
 * interface still needs a registration of its own elsewhere. Each decorator receives that inner
 * service in place of the consumer.
 */
using Autofac;
using System.Reflection;
using Module = Autofac.Module;

namespace LanlaTra.Registries
{
    public class IpcRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<LanlaTra.Ipc.AutoFac.IpcModule>();
            // SingleInstance means one object per container, so every component that resolves this
            // type gets the same instance.
            builder.RegisterType<LanlaTra.Diagnostics.AgentExplorerStatistics>().AsSelf().SingleInstance();
            // If another decorator for the same interface is registered after this one, it wraps
            // this one, because Autofac applies decorators in registration order.
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerApplicationActivityTrackerDecorator, LanlaTra.Model.IApplicationActivityTracker>();
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerObservedRouteReporterDecorator, LanlaTra.Product.Assess.RouteCoverage.IObservedRouteReporter>();
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerDiscoveredRouteRepositoryDecorator, LanlaTra.Product.Assess.RouteCoverage.IDiscoveredRouteRepository>();
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerAttackListenerDecorator, LanlaTra.Product.Protect.RequestLifecycleListeners.IAttackListener>();
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerProtectHookBuilderDecorator, LanlaTra.Product.Protect.IProtectHookBuilder>();
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerProtectSampleRecorderDecorator, LanlaTra.Product.Protect.IProtectSampleRecorder>();
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerAssemblyTrackerDecorator, LanlaTra.Product.SCA.IAssemblyTracker>();
            builder.RegisterDecorator<LanlaTra.Diagnostics.Interceptors.AgentExplorerVulnerabilitySubmitterDecorator, LanlaTra.Product.Assess.Reporting.IVulnerabilitySubmitter>();
        }
    }
}
