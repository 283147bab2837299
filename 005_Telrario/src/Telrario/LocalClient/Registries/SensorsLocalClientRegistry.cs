using DalteNo.DryIoc.Extensions;
using DalteNo.Processing;
using Telrario.LocalClient.Jobs;
using Telrario.TeamServer4;
using Telrario.TeamServer4.Logs;
using DryIoc;

namespace Telrario.LocalClient.Registries
{
    /// <summary>
    /// registry of interfaces that are only needed when running local
    /// with local sensors
    /// These are NOT needed when integrated into CLR, as they are provided by integrated platform
    /// </summary>
    public class SensorsLocalClientRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            // A single shared request log instance, so every writer goes to the same separate
            // file.
            container.Register<ITeamServerRequestLog, WriteTeamServerRequestLogToSeparateFile>(Reuse.Singleton);
            // No reuse is given, so each resolve gets a new instance under the container's default
            // lifetime.
            container.Register<ITeamServerConnectionStatus, WriteTeamServerConnectionStatusToNormalLog>();
            // Registered as a background job so the runner schedules it with the job's own
            // Interval and OneTime.
            container.Register<IBackgroundJob, LogCleanupJob>();
        }
    }
}
