/*
 * Registers MediatR's mediator and the handlers for two server commands in a DryIoc container.
 * Sending a command through IMediator then resolves its handler from this same container.
 */
using DalteNo.DryIoc.Extensions;
using Telrario.TeamServer4.Services.Commands;
using DryIoc;
using MediatR;
using System;

namespace Telrario.TeamServer4.Registries
{
    public class MediatorRegistry: IContainerRegistry
    {
        /// <inheritdoc />
        public void Register(IRegistrator container)
        {
            // The mediator asks this delegate for each handler type, and the delegate asks the
            // container, so handlers are found only if they are registered here.
            container.RegisterDelegate<ServiceFactory>(resolver => new ServiceFactory((Type type) => resolver.Resolve(type)));

            container.Register<IMediator, Mediator>();

            container.Register<
                IRequestHandler<SendObservedRouteCommand, ITeamServerCommandResult>,
                SendObservedRouteHandler>();

            container.Register<
                IRequestHandler<SendApplicationInventoryCommand, ITeamServerCommandResult>,
                SendApplicationInventoryHandler>();
        }
    }
}
