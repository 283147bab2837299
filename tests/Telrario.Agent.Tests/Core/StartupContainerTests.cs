using System;
using Autofac;
using LanlaTra;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Logs;
using DalteNo.Registries;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTra.Registries;
using LanlaTra.Startup;
using LanlaTra.Startup.Platform;
using LanlaTra.Startup.Platform.Server;
using Telrario.TeamServer.Registries;
using Xunit;

namespace Telrario.Agent.Tests.Core
{
    /// <summary>
    /// The host container as TelrarioHostBuilder builds it (its conventions, the host type, then the
    /// portable registries every host's resolverConfig adds) resolves the agent's start.
    /// </summary>
    [Collection("environment")]
    public class StartupContainerTests
    {
        [Fact]
        public void Host_container_resolves_the_startup_classes()
        {
            // Where an install puts the agent beside the profiler's library (stubs/Profiler).
            Environment.SetEnvironmentVariable("TELRARIO_CORECLR_INSTALL_DIRECTORY", AppContext.BaseDirectory);
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.RegisterType<PortableHost>().AsSelf().SingleInstance();
            builder.Register(x => x.Resolve<PortableHost>()).As<IBaseTelrarioHost>();
            builder.AddRegistry<CommonRegistry>()
                .AddRegistry<ConfigurationRegistry>()
                .AddRegistry<SensorsRegistry>()
                .AddRegistry<SemanticSqlAnalysisRegistry>()
                .AddRegistry<TeamServerRegistry>()
                .AddRegistry<MediatorRegistry>()
                .AddRegistry<TelemetryRegistry>();
            // What the .NET Core host adds itself (SensorsNetCoreRegistry, AssessRegistry, MessageClientRegistry, its resolverConfig).
            builder.RegisterType<NetFrameworkInProcessVersionProvider>().As<INetFrameworkVersionProvider>();
            builder.RegisterType<JalveMex.Utilities.AspNetCoreHttpUtility>().As<LanlaTra.Utilities.IHttpUtility>();
            builder.RegisterType<AsyncLocalThreadDataContainer>().As<IThreadDataContainer>().SingleInstance();
            builder.RegisterType<JalveMex.Logs.EventLogger>().As<IEventLogger>();
            builder.RegisterType<JalveMex.Tray.AspNetCoreHostingMode>().As<LanlaTra.Diagnostics.IHostingMode>().SingleInstance();
            builder.Register(c => c.Resolve<SensorsEnvironmentFactory>().CreateNetCoreEnvironment()).SingleInstance();
            builder.RegisterInstance(new StartupContext { ApplicationName = "shop", ApplicationRootPath = AppContext.BaseDirectory });
            try
            {
                using var container = builder.Build();

                Assert.IsType<PortableHost>(container.Resolve<IBaseTelrarioHost>());
                Assert.IsType<WrappedSensorsInitializer>(container.Resolve<ISensorsInitializer>());
                Assert.IsType<WrappedComponentInitializer>(container.Resolve<IComponentInitializer>());
                Assert.IsType<WrappedServerStartReporter>(container.Resolve<IServerStartReporter>());
                Assert.IsType<WrappedApplicationStartReporter>(container.Resolve<IApplicationStartReporter>());
                Assert.IsType<BackgroundJobStarter>(container.Resolve<IBackgroundJobStarter>());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELRARIO_CORECLR_INSTALL_DIRECTORY", null);
            }
        }

        private sealed class PortableHost : BaseTelrarioHost
        {
            public PortableHost(IConfiguration configuration, StartupContext startupContext, ILoggingUtil loggingUtil, IRuntimeUtil runtimeUtil,
                INetFrameworkVersionProvider netFrameworkVersionProvider, IProfilerVersionProvider profilerVersionProvider,
                Lazy<ISensorsInitializer> sensorsInitializer, Lazy<IInstrumentationState> instrumentationState, Lazy<SensorsInitState> sensorsInitState,
                ILoggingConfigurationBridge loggingConfigurationBridge, IServerPathFactory serverPathFactory, NonDefaultConfigurationReporter configurationReporter)
                : base(configuration, startupContext, loggingUtil, runtimeUtil, netFrameworkVersionProvider, profilerVersionProvider, sensorsInitializer,
                    instrumentationState, sensorsInitState, loggingConfigurationBridge, serverPathFactory, configurationReporter)
            {
            }
        }
    }
}
