/*
 * Wires processing into DryIoc: one shared server manager, a combined set of processing servers,
 * and one worker wrapping each server.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.DryIoc.Extensions;
using DalteNo.Processing;
using DryIoc;

namespace DalteNo.Registries
{
    public class ProcessingRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            container.Register<IProcessingServerManager, ProcessingServerManager>(Reuse.Singleton);

            // Registered as an open-generic wrapper, so the delegate below can resolve it closed
            // over IBackgroundJob.
            container.Register(typeof(BackgroundJobProcessingServer<>), setup: Setup.Wrapper);

            // Joins directly registered IProcessingServer services with those resolved through the
            // BackgroundJobProcessingServer<IBackgroundJob> service type.
            container.RegisterDelegate(resolverContext => resolverContext
                .ResolveMany<IProcessingServer>()
                .Concat(resolverContext.ResolveMany<IProcessingServer>(typeof(BackgroundJobProcessingServer<IBackgroundJob>))));

            // Builds on the collection from the delegate above, and throws if that collection
            // cannot be resolved.
            container.RegisterDelegate(context => context.Resolve<IEnumerable<IProcessingServer>>(IfUnresolved.Throw)
            .Select(processingServer => new ProcessingServerWorker(processingServer)).Cast<IProcessingServerWorker>());
        }
    }
}
