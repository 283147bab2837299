// Telrario flow tracking component common registrations.

using Autofac;
using DalteNo.Autofac;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Getters;
using DalteNo.Telemetry.Metrics;
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Autofac.Conventions;
using DalteNo.Telemetry.Clients;
using DalteNo.Telemetry.Data.Counters;
using DalteNo.Telemetry.Data.Counters.Implementations;
using DalteNo.Telemetry.Data.Getters;
using DalteNo.Telemetry.Services.Exceptions;
using DalteNo.Telemetry.Services.Metrics;
using DalteNo.Telemetry.StatusReports;
using DalteNo.Telemetry.StatusReports.TagGenerators;


namespace DalteNo.Registries
{


/// <summary>
///  Telemetry registry which covers both .NET Framework and .NET Core
/// </summary>
public class TelemetryRegistry : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // These collectors and trackers are singletons, so any state they accumulate is shared by
        // every consumer in the container.
        builder.RegisterType<StatusReportDynamicTags>().As<IStatusReportDynamicTags>().SingleInstance();
        builder.RegisterType<AgentStartupMetricTracker>().As<IAgentStartupMetricTracker>().SingleInstance();
        builder.RegisterType<MetricCounterCollection>().As<IMetricCounterCollection>().SingleInstance();
        builder.RegisterType<UniqueIdGetterFactory>().As<IUniqueIdGetterFactory>().SingleInstance();
        builder.RegisterType<MetricsCollector>().As<IMetricsCollector>().SingleInstance();
        builder.RegisterType<ExceptionsCollector>().As<IExceptionsCollector>().SingleInstance();
        
        // The client comes from a factory resolved from the container. Because the registration is
        // SingleInstance, Create runs once, on first resolve, and every consumer gets that same
        // client.
        builder.Register(context =>
                         {
                             var container = context.Resolve<ITelemetryClientFactory>();
                             return container.Create();
                         })
               .As<ITelemetryClient>()
               .SingleInstance();

        // Every scanned generator is registered under the same interface, so resolving
        // IEnumerable<IStatusReportTagGenerator> yields all of them.
        builder.RegisterTypesOf<IStatusReportTagGenerator>(TypeDiscoveryContainer.ServiceImplementations).As<IStatusReportTagGenerator>();

        // Each counter is exposed as its concrete type and as IMetricCounter. With SingleInstance,
        // both ways of resolving it return the same object, so counts are not split between
        // copies.
        builder.RegisterTypesOf<IMetricCounter>(TypeDiscoveryContainer.ServiceImplementations).AsSelf()
               .As<IMetricCounter>().SingleInstance();
    }
}


}
