/*
 * Autofac module: one shared ProcessingServerManager serves as IProcessingServerManager, and each
 * registered IBackgroundJob is wrapped as an IProcessingServer through
 * BackgroundJobProcessingServer.
 */
using Autofac;
using DalteNo.Processing;

namespace DalteNo.Registries
{
    public class ProcessingRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ProcessingServerManager>().As<IProcessingServerManager>().SingleInstance();
            builder.RegisterAdapter<IBackgroundJob, IProcessingServer>(
                backgroundJob => new BackgroundJobProcessingServer(backgroundJob));
        }
    }
}
