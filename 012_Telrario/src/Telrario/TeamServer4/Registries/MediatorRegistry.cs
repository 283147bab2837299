/*
 * Wires MediatR into the DryIoc container and maps the two server commands to their handlers.
 */
using DalteNo.DryIoc.Extensions;
using Telrario.TeamServer4.Services.Commands;
using DryIoc;
using MediatR;

namespace Telrario.TeamServer4.Registries
{
    public class MediatorRegistry : IContainerRegistry
    {
        public void Register(IRegistrator container)
        {
            container.RegisterDelegate(ctx =>
            {
                // MediatR resolves handlers through this delegate, so a handler must be registered
                // here for its command to be dispatched.
                return new ServiceFactory(t => ctx.Resolve(t));
            });
            container.Register<IMediator, Mediator>();

            container.Register<IRequestHandler<SendObservedRouteCommand, ITeamServerCommandResult>, SendObservedRouteHandler>();
            container.Register<IRequestHandler<SendApplicationInventoryCommand, ITeamServerCommandResult>, SendApplicationInventoryHandler>();
        }
    }
}
