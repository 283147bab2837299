/*
 * Autofac module for telemetry: maps the default tag generator, hosting and trigger-type getters,
 * metric collection, the telemetry service and performance tracking to their interfaces, then adds
 * status-report tag generators and metric counters taken from TypeDiscoveryContainer. Collectors,
 * the service and the tracker are shared singletons, while the getters and the default tag
 * generator are built per dependency.
 */
using Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Data.Counters;
using DalteNo.Telemetry.Services.Metrics;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using LanlaTra.Telemetry;
using LanlaTra.Telemetry.AzureFunctions;
using LanlaTra.Telemetry.Data.Getters;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Registries;

public class SensorsTelemetryRegistry : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterType<SensorsTelemetryDefaultTagGenerator>()
            .As<ITelemetryDefaultTagGenerator>();
        builder
            .RegisterType<IsOwinHostedGetter>()
            .As<IIsOwinHostedGetter>();
        builder
            .RegisterType<TriggerTypeMetricCollector>()
            .As<ITriggerTypeMetricCollector>()
            .SingleInstance();
        builder
            .RegisterType<AzureFunctionsTriggerTypeGetter>()
            .As<IAzureFunctionsTriggerTypeGetter>();
        builder
            .RegisterType<MetricsCollector>()
            .As<IMetricsCollector>()
            .SingleInstance();
        builder
            .RegisterType<TelemetryService>()
            .As<ITelemetryService>()
            .SingleInstance();
        builder
            .RegisterType<PerformanceTracker>()
            .As<IPerformanceTracker>()
            .SingleInstance();
        // Status-report tag generators have no lifetime set, so every resolve of the collection
        // builds new instances.
        builder.RegisterTypesOf<IStatusReportTagGenerator>(TypeDiscoveryContainer.ServiceImplementations).As<IStatusReportTagGenerator>();
        // Each metric counter is exposed both as itself and as IMetricCounter under
        // SingleInstance, so a counter injected by concrete type is the same object that appears
        // in the IMetricCounter enumerable.
        builder
            .RegisterTypesOf<IMetricCounter>(TypeDiscoveryContainer.ServiceImplementations)
            .AsSelf()
            .As<IMetricCounter>()
            .SingleInstance();
    }
}
