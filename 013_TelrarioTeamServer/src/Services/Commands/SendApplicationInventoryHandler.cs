/*
 * A MediatR handler for SendApplicationInventoryCommand. It passes the command's routing fields
 * and body to the client's ApplicationInventory call, and the base HandleCommand turns the HTTP
 * response into an ITeamServerCommandResult. The cancellation token is not passed on to the
 * client.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.ExceptionHandling;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using Telrario.TeamServer.Logs;
using MediatR;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendApplicationInventoryHandler : TeamServerCommandHandler,
        IRequestHandler<SendApplicationInventoryCommand, ITeamServerCommandResult>
    {
        public async Task<ITeamServerCommandResult> Handle(SendApplicationInventoryCommand request,
            CancellationToken cancellationToken)
        {
            return await HandleCommand(
                async () =>
                {
                    return await request.Client.ApplicationInventory(
                        request.ServerHostName, request.ServerPath, request.ServerType,
                        request.AppLanguage, request.AppName, request.AppPath,
                        request.RequestBody).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }
    }
}
