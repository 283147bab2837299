/*
 * Registers the team server communication, HTTP, scheduling, reporting and logging services in a
 * DryIoc container. Two interfaces are bound through delegates that read the
 * agent.dotnet.secret.should_connect setting when resolved and return either the real
 * implementation or a fake one, so consumers never see which they got.
 */
using System.Net.Http;
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Utilities;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.Services;
using DryIoc;
using DalteNo.Wrappers;

namespace Telrario.TeamServer4.Registries
{
    public class TeamServerRegistry : IContainerRegistry
    {
        public void Register(IRegistratorWithRegistrySupport container)
        {
            container.Register<TeamServerCommunication>(Reuse.Singleton);
            container.Register<FakeTeamServerClient>(Reuse.Singleton);
            // Because this delegate is registered as a singleton, the setting is read only on the
            // first resolve, and later configuration changes do not switch the implementation.
            container.RegisterDelegate<ITeamServerCommunication>(r =>
            {
                if (r.Resolve<IConfiguration>().GetBoolValue("agent.dotnet.secret.should_connect"))
                {
                    return r.Resolve<TeamServerCommunication>();
                }

                return r.Resolve<FakeTeamServerClient>();
            }, Reuse.Singleton);
            // allowDisposableTransient lets these disposable types resolve as transients, so each
            // resolve creates a new instance that the resolver must dispose.
            container.Register<IHttpClient, SystemNetHttpClient>(setup: Setup.With(allowDisposableTransient: true));
            container.Register<IEventScheduler, PeriodicTimerEventScheduler>(setup: Setup.With(allowDisposableTransient: true));
            container.Register<IReportingClient, ReportingClient>(Reuse.Singleton);
            container.Register<ITeamServerClientFactory, TeamServerClientFactory>();
            container.Register<ITeamServerHttpClientFactory, TeamServerHttpClientFactory>();
            container.Register<IHttpClientHandlerProxyFactory, HttpClientHandlerProxyFactory>();
            container.Register<IPausableTeamServerClientNotifier, PausableTeamServerClientNotifier>(Reuse.Singleton);
            container.Register<IClientCertificateFactory, ClientCertificateFactory>();
            container.Register<IClientLogger, ClientLogger>();
            container.Register(typeof(ISensorConfigHelper), typeof(SensorConfigHelper));
            container.Register<TeamServerService>(Reuse.Singleton);
            // This delegate has no reuse, so the setting is read again on every resolve.
            container.RegisterDelegate<ITeamServerService>(r =>
            {
                if (r.Resolve<IConfiguration>().GetBoolValue("agent.dotnet.secret.should_connect"))
                {
                    return r.Resolve<TeamServerService>();
                }

                return r.Resolve<FakeTeamServerService>();
            });
        }
    }
}
