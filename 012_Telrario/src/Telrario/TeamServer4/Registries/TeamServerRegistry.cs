/*
 * Registers the server communication services in the DryIoc container, choosing at resolve time
 * between real and fake implementations from the "agent.dotnet.secret.should_connect" setting.
 * Notifier, communication clients, reporting client and service are singletons; the factories and
 * loggers are transient.
 */
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Wrappers;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.IP;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.Services;
using DryIoc;

namespace Telrario.TeamServer4.Registries
{
    public class TeamServerRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            // config
            container.Register<ISensorConfigHelper, SensorConfigHelper>();

            // loggers
            container.Register<IClientLogger, ClientLogger>();

            // system notifier
            container.Register<IPausableTeamServerClientNotifier, PausableTeamServerClientNotifier>(Reuse.Singleton);

            // client
            container.Register<TeamServerCommunication>(Reuse.Singleton);
            container.Register<FakeTeamServerClient>(Reuse.Singleton);
            // The delegate is a singleton, so the setting is read once at first resolve and the
            // choice then stays fixed.
            container.RegisterDelegate<ITeamServerCommunication>(context =>
            {
                var config = context.Resolve<IConfiguration>();
                var shouldConnect = config.GetBoolValue("agent.dotnet.secret.should_connect");
                return shouldConnect
                    ? context.Resolve<TeamServerCommunication>()
                    : context.Resolve<FakeTeamServerClient>() as ITeamServerCommunication;
            }, Reuse.Singleton);
            // Lets DryIoc register these disposable types as transient; the container does not
            // dispose them, so whoever resolves one owns its disposal.
            container.Register<IHttpClient, SystemNetHttpClient>(setup: Setup.With(allowDisposableTransient: true));
            container.Register<IEventScheduler, PeriodicTimerEventScheduler>(setup: Setup.With(allowDisposableTransient: true));
            container.Register<IReportingClient, ReportingClient>(Reuse.Singleton);

            // factories
            container.Register<ITeamServerClientFactory, TeamServerClientFactory>();
            container.Register<ITeamServerHttpClientFactory, TeamServerHttpClientFactory>();
            container.Register<IHttpClientHandlerProxyFactory, HttpClientHandlerProxyFactory>();
            container.Register<IClientCertificateFactory, ClientCertificateFactory>();

            // service
            container.Register<TeamServerService>(Reuse.Singleton);
            // Unlike the communication delegate this one is not a singleton, so the setting is
            // checked on every resolve.
            container.RegisterDelegate<ITeamServerService>(context =>
            {
                var config = context.Resolve<IConfiguration>();
                var shouldConnect = config.GetBoolValue("agent.dotnet.secret.should_connect");
                return shouldConnect
                    ? context.Resolve<TeamServerService>()
                    : context.Resolve<FakeTeamServerService>() as ITeamServerService;
            });
        }
    }
}
