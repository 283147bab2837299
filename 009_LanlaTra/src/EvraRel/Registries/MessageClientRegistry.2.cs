/*
 * Chooses which local-client and message-client services the container provides, based on two
 * flags: whether the process runs in Azure and whether config sets agent.dotnet.container. Each
 * registration carries a setup from CreateSetup. That setup reads both flags during resolution and
 * passes them to the registration's own lambda. Azure or container runs get the local client
 * stack: environment, message client, server-activity job and logs. Other runs get the named-pipe
 * message client instead.
 */
using DalteNo.CommonConfig;
using DalteNo.DryIoc.Extensions;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.LocalClient;
using LanlaTra.Client;
using LanlaTra.Client.NamedPipe;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers.Assess;
using DryIoc;

namespace EvraRel.Registries
{
    public class MessageClientRegistry : IContainerRegistry
    {
        public void Register(DryIoc.IRegistrator container)
        {
            // Azure takes priority over the container flag. When both flags are true, only this
            // environment matches, because the Docker registration below requires not-Azure. When
            // both flags are false, no LocalClientEnvironment qualifies.
            container.RegisterDelegate<LocalClientEnvironment>(
                ctx => LocalClientEnvironmentFactory.CreateAzureEnvironment(
                    ctx.Resolve<IConfig>(),
                    ctx.Resolve<AppInfo>(),
                    ctx.Resolve<IEnvironment>(),
                    ctx.Resolve<SensorsInitState>()
                ),
                Reuse.Singleton,
                setup: CreateSetup((isAzureEnvironment, isContainer) => isAzureEnvironment)
            );

            container.RegisterDelegate<LocalClientEnvironment>(
                ctx => LocalClientEnvironmentFactory.CreateDockerEnvironment(
                    ctx.Resolve<IConfig>(),
                    ctx.Resolve<AppInfo>(),
                    ctx.Resolve<IEnvironment>(),
                    ctx.Resolve<IRegistry>(),
                    ctx.Resolve<SensorsInitState>()
                ),
                Reuse.Singleton,
                setup: CreateSetup((isAzureEnvironment, isContainer) => !isAzureEnvironment && isContainer)
            );

            // This condition and the named-pipe one at the end are exact complements, so exactly
            // one IMessageClient qualifies for any flag pair; for example, Azure false and
            // container true picks LocalMessageClient.
            container.Register<IMessageClient, LocalMessageClient>(
                Reuse.Singleton,
                setup: CreateSetup((isAzureEnvironment, isContainer) => isAzureEnvironment || isContainer)
            );

            // The service key means this job is found by its job type, not as an unkeyed
            // SensorBackgroundJob.
            container.Register<SensorBackgroundJob, SendServerActivityJob>(
                Reuse.Singleton, made: null,
                setup: CreateSetup((isAzureEnvironment, isContainer) => isAzureEnvironment || isContainer),
                serviceKey: SensorBackgroundJobType.LocalClientServerActivity
            );

            container.Register<LocalClientBenchmarkLog>(
                Reuse.Singleton,
                setup: CreateSetup((isAzureEnvironment, isContainer) => isAzureEnvironment || isContainer));

            container.Register<LocalClientDetailedFindingLog>(
                Reuse.Singleton,
                setup: CreateSetup((isAzureEnvironment, isContainer) => isAzureEnvironment || isContainer));

            container.Register<LocalClientTeamServerLogger>(
                Reuse.Singleton,
                setup: CreateSetup((isAzureEnvironment, isContainer) => isAzureEnvironment || isContainer));

            container.Register<Telrario.TeamServer4.Logs.ITeamServerRequestLog, Telrario.LocalClient.WriteTeamServerRequestLogToSeparateFile>(
                Reuse.Singleton,
                setup: CreateSetup((isAzureEnvironment, isContainer) => isAzureEnvironment || isContainer)
            );

            container.Register<IMessageClient, NamedPipeMessageClient>(
                Reuse.Singleton, 
                setup: CreateSetup((isAzureEnvironment, isContainer) => !isAzureEnvironment && !isContainer)
            );
        }

        private Setup CreateSetup(Condition condition)
        {
            return Setup.With(condition: request =>
            {
                // Both flags are read inside the condition rather than when Register runs, so each
                // check resolves IConfig again and re-queries the Azure runtime.
                IConfig config = request.Container.Resolve<IConfig>();
                bool isAzureEnvironment = RuntimeUtil.IsAzureEnvironment();
                bool isContainer = config.GetBoolValue("agent.dotnet.container", null, null);
                return condition(isAzureEnvironment, isContainer);
            });
        }

        private delegate bool Condition(bool isAzureEnvironment, bool isContainer);
    }
}
