using Autofac;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Registries;
using DalteNo.Telemetry;
using DalteNo.Wrappers;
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
                Assert.IsType<ProcessingServerManager>(container.Resolve<IProcessingServerManager>());
                Assert.NotEmpty(container.Resolve<System.Collections.Generic.IEnumerable<IProcessingServer>>());
                Assert.Same(container.Resolve<IConfiguration>(), container.Resolve<IConfiguration>());
            }
        }
    }
}
