/*
 * Registers telemetry services with Autofac, mostly as single instances. The telemetry client is
 * not registered by its type; it is built from whichever ITelemetryClientFactory the container
 * resolves. Metric counters and status report tag generators are found by scanning the discovered
 * service implementations.
 */
namespace DalteNo.Registries
{
    using Autofac;

    using DalteNo.Autofac.Conventions;
    using DalteNo.Telemetry.Clients;
    using DalteNo.Telemetry.Data.Counters;
    using DalteNo.Telemetry.Data.Counters.Implementations;
    using DalteNo.Telemetry.Data.Getters;
    using DalteNo.Telemetry.Services.Exceptions;
    using DalteNo.Telemetry.Services.Metrics;
    using DalteNo.Telemetry.StatusReports;
    using DalteNo.Telemetry.StatusReports.TagGenerators;

    /// <summary>
    /// Common telemetry registry
    /// </summary>
    public class TelemetryRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<StatusReportDynamicTags>().As<IStatusReportDynamicTags>().SingleInstance();

            builder.RegisterType<AgentStartupMetricTracker>().As<IAgentStartupMetricTracker>().SingleInstance();

            builder.RegisterType<MetricCounterCollection>().As<IMetricCounterCollection>().SingleInstance();

            builder.RegisterType<UniqueIdGetterFactory>().As<IUniqueIdGetterFactory>().SingleInstance();

            builder.RegisterType<MetricsCollector>().As<IMetricsCollector>().SingleInstance();

            builder.RegisterType<ExceptionsCollector>().As<IExceptionsCollector>().SingleInstance();

            // Create runs on the first resolve, and SingleInstance keeps that client for the
            // container's lifetime, so Create is called at most once.
            builder.Register(context => context.Resolve<ITelemetryClientFactory>().Create()).As<ITelemetryClient>().SingleInstance();

            // Tag generators get no lifetime setting, so each resolve creates a fresh set.
            builder.RegisterTypesOf<IStatusReportTagGenerator>(TypeDiscoveryContainer.ServiceImplementations).As<IStatusReportTagGenerator>();

            // With AsSelf plus As<IMetricCounter>, a counter can be injected by its concrete type
            // or collected through the interface, and SingleInstance makes both resolve to the
            // same object.
            builder.RegisterTypesOf<IMetricCounter>(TypeDiscoveryContainer.ServiceImplementations).AsSelf().As<IMetricCounter>().SingleInstance();
        }
    }
}
