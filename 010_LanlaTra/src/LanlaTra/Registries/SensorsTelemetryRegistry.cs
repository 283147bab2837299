/*
 * Registers the sensor telemetry components: the default tag generator, metric collectors,
 * performance tracker, telemetry service and environment getters. Metric counters and status
 * report tag generators are found through TypeDiscoveryContainer.ServiceImplementations rather
 * than being listed here.
 */
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Data.Counters;
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Services.Metrics;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using LanlaTra.Telemetry;
using LanlaTra.Telemetry.AzureFunctions;
using LanlaTra.Telemetry.Data.Getters;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Registries
{
    public class SensorsTelemetryRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SensorsTelemetryDefaultTagGenerator>().As<ITelemetryDefaultTagGenerator>();
            builder.RegisterType<MetricsCollector>().As<IMetricsCollector>().SingleInstance();
            builder.RegisterType<TriggerTypeMetricCollector>().As<ITriggerTypeMetricCollector>().SingleInstance();
            builder.RegisterType<PerformanceTracker>().As<IPerformanceTracker>().SingleInstance();
            // Each discovered counter is both AsSelf and IMetricCounter on one SingleInstance
            // registration, so injecting a counter by its class and enumerating IMetricCounter
            // give the same object.
            builder.RegisterTypesOf<IMetricCounter>(TypeDiscoveryContainer.ServiceImplementations).AsSelf()
                .As<IMetricCounter>().SingleInstance();
            builder.RegisterType<IsOwinHostedGetter>().As<IIsOwinHostedGetter>();
            builder.RegisterType<TelemetryService>().As<ITelemetryService>().SingleInstance();
            builder.RegisterType<AzureFunctionsTriggerTypeGetter>().As<IAzureFunctionsTriggerTypeGetter>();
            // Tag generators have no SingleInstance and are rebuilt for each dependency.
            builder.RegisterTypesOf<IStatusReportTagGenerator>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IStatusReportTagGenerator>();
        }
    }
}
