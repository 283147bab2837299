/*
 * Registers the TeamServer connection services in the DryIoc container. The communication and
 * service interfaces are bound through delegates that read agent.dotnet.secret.should_connect and
 * return either the real implementation or a fake one. Consumers therefore receive the fake when
 * the connection is disabled, without any change on their side. Registrations marked Singleton
 * share one instance across resolutions, and the rest use the container's default reuse.
 */
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Logs;
using DalteNo.Wrappers;
using Telrario.TeamServer;
using Telrario.TeamServer.Clients.TeamServer;
using Telrario.TeamServer.Http;
using Telrario.TeamServer.Logs;
using Telrario.TeamServer.Services;
using DryIoc;
using Telrario.TeamServer.Factories;

namespace Telrario.TeamServer4.Registries
{
    /// <summary>
    /// DryIoc registry for the TeamServer connection.
    /// 
    /// Use this registry to register anything needed for use DI via DryIoc.
    /// Do not put business logic or other code here.
    /// </summary>
    public class SensorsTeamServerRegistry : IContainerRegistry
    {
        public void Register(DryIoc.IRegistrator container)
        {
            // Register agent config helper
            container.Register<ISensorConfigHelper, SensorConfigHelper>();

            // Registered by concrete type so that the delegate below can resolve it as a shared
            // instance.
            container.Register<TeamServerCommunication>(Reuse.Singleton);

            container.Register<FakeTeamServerClient>(Reuse.Singleton);

            // Register what should be used to connect to teamserver
            container.RegisterDelegate<ITeamServerCommunication>(resolver =>
            {
                var config = resolver.Resolve<IConfiguration>();

                if (config.GetBoolValue("agent.dotnet.secret.should_connect"))
                {
                    return resolver.Resolve<TeamServerCommunication>();
                }

                return resolver.Resolve<FakeTeamServerClient>();
            }, Reuse.Singleton);

            container.Register<IHttpClient, SystemNetHttpClient>();

            container.Register<IEventScheduler, PeriodicTimerEventScheduler>();

            container.Register<IPausableTeamServerClientNotifier, PausableTeamServerClientNotifier>(Reuse.Singleton);

            container.Register<IReportingClient, ReportingClient>(Reuse.Singleton);

            container.Register<IClientLogger, ClientLogger>();

            container.Register<ITeamServerClientFactory, TeamServerClientFactory>();

            container.Register<ITeamServerHttpClientFactory, TeamServerHttpClientFactory>();

            container.Register<IHttpClientHandlerProxyFactory, HttpClientHandlerProxyFactory>();

            container.Register<IClientCertificateFactory, ClientCertificateFactory>();

            container.Register<TeamServerService>(Reuse.Singleton);

            // Unlike the communication binding, this delegate has no Reuse argument, so whether
            // the flag is re-read depends on the container's default reuse. The real
            // TeamServerService it returns is a singleton either way.
            container.RegisterDelegate<ITeamServerService>(resolver =>
            {
                var config = resolver.Resolve<IConfiguration>();
                if (config.GetBoolValue("agent.dotnet.secret.should_connect"))
                {
                    return resolver.Resolve<TeamServerService>();
                }
                else
                {
                    return resolver.Resolve<FakeTeamServerService>();
                }
            });
        }
    }
}
