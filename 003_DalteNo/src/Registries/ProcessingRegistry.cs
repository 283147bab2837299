/*
 * Registers the processing server manager and composes the collections of processing servers and
 * their workers that the container hands out.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Jobs;
using DalteNo.Processing;
using DryIoc;
using Registrator = DryIoc.Registrator;

namespace DalteNo.Registries
{
    public class ProcessingRegistry: IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            Registrator.Register<IProcessingServerManager, ProcessingServerManager>(container, Reuse.Singleton);
            // Registered as an open-generic wrapper, so BackgroundJobProcessingServer<T> is built
            // around resolved T services rather than resolved as a standalone service.
            Registrator.Register(container, typeof(BackgroundJobProcessingServer<>), setup: Setup.Wrapper);

            Registrator.RegisterDelegate<IEnumerable<IProcessingServer>>(container, context =>
                context.ResolveMany<IProcessingServer>().Concat(context.ResolveMany<IProcessingServer>(typeof(BackgroundJobProcessingServer<IBackgroundJob>))));
            // Select is deferred, so each enumeration of the resolved sequence creates fresh
            // ProcessingServerWorker instances, one per server.
            Registrator.RegisterDelegate<IEnumerable<IProcessingServerWorker>>(container, context => (context
                .Resolve<IEnumerable<IProcessingServer>>())
                .Select(x => new ProcessingServerWorker(x))
                .Cast<IProcessingServerWorker>());
        }
    }
}
