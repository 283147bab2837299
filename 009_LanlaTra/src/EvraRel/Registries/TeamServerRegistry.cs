/*
 * Registers the services that talk to the team server, along with logging of its requests and
 * connection status. The configuration flag agent.dotnet.secret.should_connect decides whether
 * ITeamServerCommunication and ITeamServerRestClient resolve to the real clients or the fake ones.
 * Both variants are registered as concrete singletons for those delegates to resolve.
 */
using DalteNo.CommonConfig;
using DalteNo.DryIoc.Extensions;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.LocalClient;
using Telrario.TeamServer4;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.RestContracts;
using DryIoc;

#pragma warning disable 1591 // public type doc comments

namespace EvraRel.Registries
{
	public class TeamServerRegistry : IContainerRegistry
	{
		public void Register(DryIoc.IRegistrator container)
		{
			container.Register<IClientLogger, ClientLogger>();
			// The request log is a singleton registered only under a setup condition that holds
			// for standalone or library hosts.
			container.Register<ITeamServerRequestLog, WriteTeamServerRequestLogToSeparateFile>(Reuse.Singleton, setup: SetupHelper.BuildLocalClientSetupCondition((isStandaloneHost, isLibraryHost) => isStandaloneHost || isLibraryHost));
			container.Register<ITeamServerConnectionStatus, WriteTeamServerConnectionStatusToNormalLog>();

			// Singleton reuse means the flag is read once, on first resolution, and that choice
			// then holds for this container.
			container.RegisterDelegate<ITeamServerCommunication>(r =>
				{
					IConfig config = r.Resolve<IConfig>();
					bool checkSecretParamExists = config.GetBoolValue("agent.dotnet.secret.should_connect", null);

					// if the connect param is set, resolve TeamServerCommunication
					// else, resolve FakeTeamServerClient
					if (checkSecretParamExists)
						return r.Resolve<TeamServerCommunication>(); // real

					// api-less install
					return r.Resolve<FakeTeamServerClient>(); // fake
				}, 
				Reuse.Singleton);
			
			container.Register<FakeTeamServerClient>(Reuse.Singleton);

			// allowDisposableTransient lets DryIoc accept these transient registrations even when
			// the implementation is disposable.
			container.Register<IHttpClient, SystemNetHttpClient>(setup: Setup.With(allowDisposableTransient: true));
			container.Register<IEventScheduler, PeriodicTimerEventScheduler>(setup: Setup.With(allowDisposableTransient: true));
			container.Register<IReportingClient, ReportingClient>(Reuse.Singleton);
			container.Register<TeamServerCommunication>(Reuse.Singleton);
			container.Register<ITeamServerRestContract, TeamServerRestContract>();
			container.Register<TeamServerRestClient>(Reuse.Singleton);

			container.Register<FakeTeamServerRestClient>(Reuse.Singleton);
			
			// With default reuse this delegate reads the flag on every resolution, but each branch
			// resolves a singleton.
			container.RegisterDelegate<ITeamServerRestClient>(r =>
				{
					IConfig config = r.Resolve<IConfig>();
					bool checkSecretParamExists = config.GetBoolValue("agent.dotnet.secret.should_connect", null);

					// if the connect param is set, resolve TeamServerRestClient
					// else, resolve FakeTeamServerRestClient
					if (checkSecretParamExists)
						return r.Resolve<TeamServerRestClient>(); // real

					// api-less install
					return r.Resolve<FakeTeamServerRestClient>(); // fake
				});
		}
	}
}
