/*
 * Registers the telemetry default tag generator, two status-report tag generators and the
 * OWIN-hosting data getter. None is given a lifetime, so Autofac's default of a new instance per
 * dependency applies.
 */
using Autofac;
using DalteNo.Telemetry;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using LanlaTra.Telemetry;
using LanlaTra.Telemetry.Data.Getters;
using LanlaTra.Telemetry.StatusReports.TagGenerators;

namespace LanlaTra.Registries
{
    public class SensorsTelemetryRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Register default tag generator
            builder.RegisterType<SensorsTelemetryDefaultTagGenerator>().As<ITelemetryDefaultTagGenerator>();

            // Status Report Tag Generators
            builder.RegisterType<ProtectModeStatusReportTagGenerator>().As<IStatusReportTagGenerator>();
            // Both generators share one service type: resolving
            // IEnumerable<IStatusReportTagGenerator> gives both, while resolving a single
            // IStatusReportTagGenerator gives the last one registered.
            builder.RegisterType<SensorsStatusReportTagGenerator>().As<IStatusReportTagGenerator>();

            // Data Getters
            builder.RegisterType<IsOwinHostedGetter>().As<IIsOwinHostedGetter>();
        }
    }
}
