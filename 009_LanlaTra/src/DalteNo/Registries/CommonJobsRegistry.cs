/*
 * Registers UptimeJob with the DryIoc container as an IBackgroundJob implementation, using default
 * reuse.
 */
using DalteNo.DryIoc.Extensions;
using DalteNo.Jobs;
using DalteNo.Processing;
using DryIoc;

namespace DalteNo.Registries
{
    public class CommonJobsRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            container.Register<IBackgroundJob, UptimeJob>();
        }
    }
}
