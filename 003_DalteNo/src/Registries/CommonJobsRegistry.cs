/*
 * Adds the uptime job to the container as an IBackgroundJob, where the processing registration
 * gathers background jobs into processing servers.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.DryIoc.Extensions;
using DalteNo.Jobs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DryIoc;
using Registrator = DryIoc.Registrator;

namespace DalteNo.Registries
{
    public class CommonJobsRegistry: IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            Registrator.Register<IBackgroundJob, UptimeJob>(container);
        }
    }
}
