/*
 * Registers the local client's TeamServer logging services and the log cleanup background job in
 * the DryIoc container.
 */
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Logs;
using DalteNo.PropertyProviders;
using DalteNo.Processing;
using DalteNo.Utilities;
using Telrario.LocalClient.Jobs;
using Telrario.TeamServer4;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.PropertyProviders;
using DryIoc;

namespace Telrario.LocalClient.Registries
{
    public class SensorsLocalClientRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            // Singleton, so every consumer shares one request log and its runtime check runs once.
            container.Register<ITeamServerRequestLog, WriteTeamServerRequestLogToSeparateFile>(Reuse.Singleton);
            container.Register<ITeamServerConnectionStatus, WriteTeamServerConnectionStatusToNormalLog>();
            container.Register<IBackgroundJob, LogCleanupJob>();
        }
    }
}
