using Autofac;
using DalteNo.Autofac.Conventions;
using MediatR;

namespace Telrario.TeamServer.Registries
{
	public class MediatorRegistry : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// MediatR resolves handlers through this factory; resolving IComponentContext first
			// gives a context that can still be used after registration returns.
			builder.Register<ServiceFactory>(context =>
			{
				var ctx = context.Resolve<IComponentContext>();
				return t => ctx.Resolve(t);
			}).As<ServiceFactory>();

			builder.RegisterType<Mediator>().As<IMediator>();

			// Registers every discovered closed IRequestHandler implementation so the mediator can
			// find it.
			builder.RegisterOpenTypesOf(typeof(IRequestHandler<,>), TypeDiscoveryContainer.ServiceImplementations)
			       .AsClosedTypesOf(typeof(IRequestHandler<,>));
		}
	}
}
