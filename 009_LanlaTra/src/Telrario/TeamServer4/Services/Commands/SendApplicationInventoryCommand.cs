/*
 * Builds a MediatR command that carries an application inventory, and a handler that sends it to
 * TeamServer. The command copies the identifying fields from the DTO into its own properties and
 * wraps the whole DTO in the request body model. The handler reads those properties back and
 * passes them with the body to the client's ApplicationInventory call inside HandleCommand.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Clients.TeamServer.Models;

using MediatR;

using InventoryModel = Telrario.TeamServer4.Clients.TeamServer.Models.ApplicationInventory;

namespace Telrario.TeamServer4.Services.Commands
{
    public class SendApplicationInventoryCommand : TeamServerCommand<InventoryModel>
    {
        public SendApplicationInventoryCommand(ITeamServerClient client, ApplicationInventoryDTO appInventory) : base(client)
        {
            AppName = appInventory.AppName;
            ServerHostName = appInventory.ServerHostName;
            ServerPath = appInventory.ServerPath;
            ServerType = appInventory.ServerType;
            AppLanguage = appInventory.AppLanguage;
            // The path comes from the DTO's AppVirtualPath, not from a field named AppPath.
            AppPath = appInventory.AppVirtualPath;
            RequestBody = new InventoryModel(appInventory);
        }
    }

    public class SendApplicationInventoryHandler : TeamServerCommandHandler, IRequestHandler<SendApplicationInventoryCommand, ITeamServerCommandResult>
    {
        public async Task<ITeamServerCommandResult> Handle(SendApplicationInventoryCommand request, CancellationToken cancellationToken)
        {
            // The client used is the one captured when the command was built, even if a newer
            // client has replaced it since.
            return await HandleCommand(async () => await request.Client.ApplicationInventory(request.ServerHostName, request.ServerPath, request.ServerType, request.AppLanguage, request.AppName, request.AppPath, request.RequestBody).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }
}
