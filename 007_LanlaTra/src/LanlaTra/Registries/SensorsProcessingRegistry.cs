using Autofac;
using DalteNo.Processing;
using LanlaTra.BackgroundJobs;
using LanlaTra.Logs;
using LanlaTra.Startup;

namespace LanlaTra.Registries
{
    /// <summary>
    /// Registry class for all the sensors processing aspects.
    /// </summary>
    public class SensorsProcessingRegistry : Module
    {
        /// <inheritdoc/>
        protected override void Load(ContainerBuilder builder)
        {
            // Both jobs are registered under the same service type, so resolving a collection of
            // that type yields every job.
            builder.RegisterType<PopulateServerSupplementalDataJob>().As<IBackgroundJob>();
            builder.RegisterType<LogCleanupJob>().As<IBackgroundJob>();
        }
    }
}
