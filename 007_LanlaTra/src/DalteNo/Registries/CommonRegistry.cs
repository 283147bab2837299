/*
 * Registers shared agent services with an Autofac container, most of them as single instances.
 * Background jobs reach the processing pipeline through an adapter: each IBackgroundJob is wrapped
 * in a BackgroundJobProcessingServer. Other discovered IProcessingServer types are registered
 * directly by scanning.
 */
namespace DalteNo.Registries
{
    using Autofac;

    using DalteNo.Autofac.Conventions;
    using DalteNo.Logs;
    using DalteNo.Logs.Internal.Util;
    using DalteNo.Processing;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;

    /// <summary>
    /// Common shared services registry
    /// </summary>
    public class CommonRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RuntimeUtil>()
                   .As<IRuntimeUtil>()
                   .SingleInstance();

            builder.RegisterType<TelrarioDirectoryProvider>()
                .As<ITelrarioDirectoryProvider>()
                .SingleInstance();

            builder.RegisterType<LoggingConfigurationBridge>().As<ILoggingConfigurationBridge>().SingleInstance();

            builder.RegisterType<DisableAgentPublisher>().As<IDisableAgentPublisher>().SingleInstance();

            builder.RegisterType<ProcessingServerManager>()
                .As<IProcessingServerManager>()
                .SingleInstance();

            // Whenever the IProcessingServer instances are collected, the adapter turns each
            // resolved IBackgroundJob into one BackgroundJobProcessingServer.
            builder.RegisterAdapter<IBackgroundJob, IProcessingServer>(backgroundJob => new BackgroundJobProcessingServer(backgroundJob));

            // BackgroundJobProcessingServer is left out of the scan, so it is produced only by the
            // adapter above, one per background job.
            builder.RegisterTypesOf<IProcessingServer>(TypeDiscoveryContainer.ServiceImplementations, service => service != typeof(BackgroundJobProcessingServer)).As<IProcessingServer>();

            builder.RegisterTypesOf<IBackgroundJob>(TypeDiscoveryContainer.ServiceImplementations).As<IBackgroundJob>();

            builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);

            builder.RegisterType<LoggingScopeManager>()
                   .As<ILoggingScopeManager>()
                   .SingleInstance();

            builder.RegisterType<LogFileNameFormatter>().As<ILogFileNameFormatter>().SingleInstance();

            builder.RegisterType<LogFileUniqueId>().As<ILogFileUniqueId>().SingleInstance();

            // This one has no SingleInstance, so Autofac's default instance-per-dependency
            // lifetime applies and each resolve gets a new provider.
            builder.RegisterType<DefaultProfilerFileVersionProvider>()
                   .As<IProfilerFileVersionProvider>();

            builder.RegisterType<ProfilerPathProvider>()
                .As<IProfilerPathProvider>()
                .SingleInstance();

            builder.RegisterType<AzureFunctionsEnvironment>()
                .As<IAzureFunctionsEnvironment>()
                .SingleInstance();

            builder.RegisterType<RandomWrap>()
                .As<IRandomWrap>()
                .SingleInstance();
        }
    }
}
