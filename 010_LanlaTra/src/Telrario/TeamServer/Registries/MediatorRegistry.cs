using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using MediatR;

namespace Telrario.TeamServer.Registries
{
	public class MediatorRegistry : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// MediatR (12) resolves handlers through an IServiceProvider; the resolving lifetime
			// scope is one, and stays usable after registration returns.
			builder.Register(context => (System.IServiceProvider)context.Resolve<ILifetimeScope>()).As<System.IServiceProvider>();

			builder.RegisterType<Mediator>().As<IMediator>();

			// Registers every discovered closed IRequestHandler implementation so the mediator can
			// find it.
			builder.RegisterOpenTypesOf(typeof(IRequestHandler<,>), TypeDiscoveryContainer.ServiceImplementations)
			       .AsClosedTypesOf(typeof(IRequestHandler<,>));
		}
	}
}
