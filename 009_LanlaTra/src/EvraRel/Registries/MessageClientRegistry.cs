/*
 * Registers message-sending services in the DryIoc container as singletons, choosing among them
 * with the two flags given to each condition built by SetupHelper.BuildLocalClientSetupCondition.
 * The two IMessageClient registrations have complementary conditions, so only one applies for any
 * pair of flag values: LocalMessageClient when either flag is set, NamedPipeMessageClient when
 * neither is. The two environment factories likewise never apply together.
 */
#region

using DryIoc;
using DalteNo.DryIoc.Extensions;
using Telrario.LocalClient;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTraNetFramework.Client.NamedPipe;

#endregion

namespace EvraRel.Registries
{
    public class MessageClientRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            // if in container, use rest client over local rest client
            // in azure we still need to send messages to the `processing app`. Refactoring parts of `LocalClient` would simplify.
            container.RegisterDelegate(
                s => LocalClientEnvironmentFactory.CreateAzureEnvironment(
                    s.Resolve<Common.Configurations.IConfiguration>(),
                    s.Resolve<Common.SensorsMessages.AppInfo>(),
                    s.Resolve<Common.Wrappers.IEnvironment>(),
                    s.Resolve<Sensors.Sensors.SensorsInitState>()),
                Reuse.Singleton,
                SetupHelper.BuildLocalClientSetupCondition(
                    (a, e) => a));

            // Applies only when the first flag is false and the second true, so it cannot overlap
            // the registration above; on booleans the non-short-circuit & gives the same result as
            // &&.
            container.RegisterDelegate(
                s => LocalClientEnvironmentFactory.CreateContainerEnvironment(
                    s.Resolve<Common.Configurations.IConfiguration>(),
                    s.Resolve<Common.SensorsMessages.AppInfo>(),
                    s.Resolve<Common.Wrappers.IEnvironment>(),
                    s.Resolve<Common.Wrappers.IRegistry>(),
                    s.Resolve<Sensors.Sensors.SensorsInitState>()),
                Reuse.Singleton,
                SetupHelper.BuildLocalClientSetupCondition(
                    (a, e) => !a & e));

            container.Register<IMessageClient, LocalMessageClient>(
                Reuse.Singleton,
                setup: SetupHelper.BuildLocalClientSetupCondition(
                    (a, e) => a | e));

            // Shares the LocalMessageClient condition and is keyed by
            // SensorBackgroundJobType.SendServerActivity, so this job is registered only where the
            // local client is.
            container.Register<ISensorBackgroundJob, SendServerActivityJob>(
                Reuse.Singleton,
                setup: SetupHelper.BuildLocalClientSetupCondition(
                    (a, e) => a | e),
                serviceKey: SensorBackgroundJobType.SendServerActivity);

            // The exact negation of the a | e condition used above, so this client covers the
            // remaining case.
            container.Register<IMessageClient, NamedPipeMessageClient>(
                Reuse.Singleton,
                setup: SetupHelper.BuildLocalClientSetupCondition(
                    (a, e) => !a && !e));
        }
    }
}
