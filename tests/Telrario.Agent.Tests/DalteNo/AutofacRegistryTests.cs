using Autofac;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Registries;
using DalteNo.Telemetry;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System.Linq;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    public class AutofacRegistryTests
    {
        [Fact]
        public void The_start_resolves_configuration_telemetry_and_logging_from_the_DalteNo_registries()
        {
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.AddRegistry<CommonRegistry>()
                   .AddRegistry<ConfigurationRegistry>()
                   .AddRegistry<TelemetryRegistry>();

            using (var container = builder.Build())
            {
                Assert.IsType<Configuration>(container.Resolve<IConfiguration>());
                Assert.IsType<TelemetryService>(container.Resolve<ITelemetryService>());
                Assert.IsType<LoggingConfigurationBridge>(container.Resolve<ILoggingConfigurationBridge>());
                Assert.IsType<DirectoryWrap>(container.Resolve<IDirectoryWrap>());
                Assert.IsType<ProfilerVersionProvider>(container.Resolve<IProfilerVersionProvider>());
                Assert.IsType<ProcessingServerManager>(container.Resolve<IProcessingServerManager>());
                Assert.IsType<PeriodicTimerEventScheduler>(container.Resolve<IPeriodicTimerEventScheduler>());
                Assert.NotEmpty(container.Resolve<System.Collections.Generic.IEnumerable<IProcessingServer>>());
                Assert.Same(container.Resolve<IConfiguration>(), container.Resolve<IConfiguration>());
            }
        }

        [Theory]
        [InlineData(typeof(IProcessingServer))]
        [InlineData(typeof(IBackgroundJob))]
        public void The_assembly_scan_finds_the_same_DalteNo_jobs_as_the_DalteNo_registry_list(System.Type contract)
        {
            // The sensor registries register what the scan finds; a DalteNo job or server found
            // there would run beside the one DalteNo's list (CommonRegistry) registers.
            var scanned = global::LanlaTra.TypeDiscoveryContainer.ServiceImplementations[contract]
                .Where(type => type.Namespace.StartsWith("DalteNo"));

            Assert.NotEmpty(global::DalteNo.TypeDiscoveryContainer.ServiceImplementations[contract]);
            Assert.Empty(scanned);
        }

        [Fact]
        public void Every_default_the_DalteNo_registries_fall_back_to_implements_its_service()
        {
            // CommonRegistry registers these pairs as fallbacks; a pair whose class does not
            // implement the service fails only when something first resolves it.
            foreach (var pair in global::DalteNo.TypeDiscoveryContainer.DefaultServiceImplementations)
            {
                Assert.True(pair.Key.IsAssignableFrom(pair.Value), pair.Value + " is no " + pair.Key);
            }
        }
    }
}
