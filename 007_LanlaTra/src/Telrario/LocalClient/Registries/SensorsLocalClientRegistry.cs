using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Processing;
using Telrario.LocalClient.Jobs;
using Telrario.TeamServer;
using Telrario.TeamServer.Logs;

namespace Telrario.LocalClient.Registries
{
	/// <summary>
	/// This is the Autofac registry for the Telrario.LocalClient project
	/// </summary>
	public class SensorsLocalClientRegistry : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// IMPORTANT registration order here matters for overriding certain implementations
			builder.RegisterType<LogConnectionStatusToCommunicationLog>().As<ITeamServerConnectionStatus>();
			// As the note above says, registration order decides which implementation wins. These
			// fallback defaults apply only when nothing else supplies the service.
			builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);
			builder.RegisterType<LogCleanupJob>().As<IBackgroundJob>();
		}
	}
}
