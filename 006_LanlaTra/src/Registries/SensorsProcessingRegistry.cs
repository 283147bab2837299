using Autofac;
using DalteNo.Processing;
using LanlaTra.BackgroundJobs;
using DalteNo.Autofac;

namespace LanlaTra.Registries
{
    /// <summary>
    /// IoC registrations for the background job container and the processing server that runs its jobs.
    /// </summary>
    public class SensorsProcessingRegistry : Module
    {
        /// <summary>
        /// One shared job container, so the jobs set on it and its wake-up signal reach the
        /// processing server that runs them.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register<ISensorBackgroundJobContainer, SensorBackgroundJobContainer>(Reuse.Singleton);
            builder.Register<IProcessingServer, LegacyJobProcessingServer>();
        }
    }
}
