/*
 * Autofac module that registers the team server communication layer, reporting client, client
 * cache and compression configurator as single instances. The communication and service interfaces
 * each choose a real or fake implementation from the same configuration flag.
 */
using Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Configurations;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Services;
using Telrario.TeamServer4;

namespace Telrario.TeamServer.Registries
{
	public class TeamServerRegistry : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			//Communication
			builder.RegisterType<PausableTeamServerClientNotifier>().As<IPausableTeamServerClientNotifier>().SingleInstance();
			builder.RegisterType<GlobalServicePointConfigurator>().As<IGlobalServicePointConfigurator>().SingleInstance();
			// The flag is read when the singleton is first resolved, so changing it later does not
			// swap an instance that already exists.
			builder.Register(context => context.Resolve<IConfiguration>().GetBoolValue("agent.dotnet.secret.should_connect")
					? (ITeamServerCommunication)context.Resolve<TeamServerCommunication>()
					: context.Resolve<FakeTeamServerClient>())
				.As<ITeamServerCommunication>()
				.SingleInstance();

			builder.RegisterType<ReportingClient>().As<IReportingClient>().SingleInstance();

			//Services
			builder.Register(context => context.Resolve<IConfiguration>().GetBoolValue("agent.dotnet.secret.should_connect")
					? (ITeamServerService)context.Resolve<TeamServerService>()
					: context.Resolve<FakeTeamServerService>())
				.As<ITeamServerService>()
				.SingleInstance();

			// Default implementations found by type discovery are registered here, after the
			// explicit registrations above.
			builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);

			builder.RegisterType<TeamServerClientCache>()
				.As<ITeamServerClientCache>()
				.SingleInstance();

			builder.RegisterType<TeamServerCompressionConfigurator>()
				.As<ITeamServerCompressionConfigurator>()
				.SingleInstance();
		}
	}
}
