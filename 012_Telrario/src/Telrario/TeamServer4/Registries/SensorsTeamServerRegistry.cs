/*
 * Registers the team server communication, HTTP, scheduling and reporting services in a DryIoc
 * container. It also picks a real or fake implementation of the communication and service
 * interfaces from one boolean config value, read when that interface is resolved. The real and
 * fake concrete classes are registered as singletons so that either delegate can resolve them.
 */
using DalteNo.CommonConfig;
using DalteNo.DryIoc.Extensions;
using DalteNo.Wrappers;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.Services;
using DryIoc;

namespace Telrario.TeamServer4.Registries
{
	public class SensorsTeamServerRegistry : IContainerRegistry
	{
		public void Register(IRegistrator container)
		{
			container.Register<IClientLogger, ClientLogger>();
			container.Register<TeamServerCommunication>(Reuse.Singleton);
			container.Register<FakeTeamServerClient>(Reuse.Singleton);
			// The delegate runs at resolution, not at registration, so IConfig must be resolvable
			// by then; with singleton reuse the choice is made once and kept.
			container.RegisterDelegate<ITeamServerCommunication>(
				cxt =>
				{
					IConfig config = cxt.Resolve<IConfig>();
					bool shouldConnect = config.GetBoolValue("agent.dotnet.secret.should_connect");
					if (shouldConnect)
					{
						return cxt.Resolve<TeamServerCommunication>();
					}
					return cxt.Resolve<FakeTeamServerClient>();
				},
				Reuse.Singleton);
			// allowDisposableTransient lets these disposable types be registered as transient,
			// which DryIoc otherwise rejects.
			container.Register<IHttpClient, SystemNetHttpClient>(setup: Setup.With(allowDisposableTransient: true));
			container.Register<IEventScheduler, PeriodicTimerEventScheduler>(setup: Setup.With(allowDisposableTransient: true));
			container.Register<IReportingClient, ReportingClient>(Reuse.Singleton);
			container.Register<ITeamServerClientFactory, TeamServerClientFactory>();
			container.Register<ITeamServerHttpClientFactory, TeamServerHttpClientFactory>();
			container.Register<IHttpClientHandlerProxyFactory, HttpClientHandlerProxyFactory>();
			container.Register<IClientCertificateFactory, ClientCertificateFactory>();
			container.Register<TeamServerService>(Reuse.Singleton);
			container.Register<FakeTeamServerService>(Reuse.Singleton);

			// Unlike the communication delegate, this one passes no Reuse, so it takes the
			// container's default reuse, though both targets are singletons.
			container.RegisterDelegate<ITeamServerService>(
				cxt =>
				{
					IConfig config = cxt.Resolve<IConfig>();
					bool shouldConnect = config.GetBoolValue("agent.dotnet.secret.should_connect");
					if (shouldConnect)
					{
						return cxt.Resolve<TeamServerService>();
					}
					return cxt.Resolve<FakeTeamServerService>();
				});
		}
	}
}
