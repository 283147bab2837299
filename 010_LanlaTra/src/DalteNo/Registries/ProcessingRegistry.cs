/*
 * Autofac module that registers ProcessingServerManager as a single container-wide
 * IProcessingServerManager and wraps each resolved IBackgroundJob in a
 * BackgroundJobProcessingServer exposed as IProcessingServer.
 */
using Autofac;
using DalteNo.Processing;

namespace DalteNo.Registries;

public class ProcessingRegistry : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ProcessingServerManager>().As<IProcessingServerManager>().SingleInstance();
        builder.RegisterAdapter<IBackgroundJob, IProcessingServer>(
            backgroundJob => new BackgroundJobProcessingServer(backgroundJob));
    }

}
