// Telrario Agent DI container base configuration.

using Autofac;
using Autofac.Core;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Logs;
using DalteNo.Logs.Internal.Util;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;


namespace DalteNo.Registries
{
/// <summary>
///  Common registry  which covers both .NET Framework and .NET Core
/// </summary>
public class CommonRegistry : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Most registrations here are SingleInstance, so every consumer shares one object per
        // container.
        builder.RegisterType<RuntimeUtil>()
              .As<IRuntimeUtil>()
              .SingleInstance();

        builder.RegisterType<TelrarioDirectoryProvider>()
            .As<ITelrarioDirectoryProvider>().SingleInstance();

        builder.RegisterType<LoggingConfigurationBridge>().As<ILoggingConfigurationBridge>().SingleInstance();
            
        builder.RegisterType<DisableAgentPublisher>()
            .As<IDisableAgentPublisher>()
            .SingleInstance();
        
        builder.RegisterType<ProcessingServerManager>()
            .As<IProcessingServerManager>()
            .SingleInstance();
        
        // Wraps each registered IBackgroundJob in its own BackgroundJobProcessingServer, so every
        // background job also resolves as an IProcessingServer alongside the scanned servers.
        builder.RegisterAdapter<IBackgroundJob, IProcessingServer>((backgroundJob) => new BackgroundJobProcessingServer(backgroundJob));
        
        // BackgroundJobProcessingServer is created only through the adapter above, one per job. It
        // is filtered out of the scan so it is not registered a second time as a standalone
        // server.
        builder
            .RegisterTypesOf<IProcessingServer>(TypeDiscoveryContainer.ServiceImplementations,
                                                service => service != typeof(BackgroundJobProcessingServer))
            .As<IProcessingServer>();

        builder.RegisterTypesOf<IBackgroundJob>(TypeDiscoveryContainer.ServiceImplementations)
            .As<IBackgroundJob>();
        builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);


        builder.RegisterType<LoggingScopeManager>()
            .As<ILoggingScopeManager>()
            .SingleInstance();
        
        builder.RegisterType<LogFileNameFormatter>()
            .As<ILogFileNameFormatter>().SingleInstance();
        
        builder.RegisterType<LogFileUniqueId>()
            .As<ILogFileUniqueId>().SingleInstance();

        // No lifetime is set, so Autofac's default per-dependency lifetime creates a new instance
        // on each resolve. This differs from the singletons around it.
        builder.RegisterType<DefaultProfilerFileVersionProvider>()
            .As<IProfilerFileVersionProvider>();

        builder.RegisterType<ProfilerPathProvider>()
            .As<IProfilerPathProvider>().SingleInstance();
        
        builder.RegisterType<AzureFunctionsEnvironment>()
            .As<IAzureFunctionsEnvironment>()
            .SingleInstance();

        builder.RegisterType<RandomWrap>()
            .As<IRandomWrap>()
            .SingleInstance();
    }
}


}
