/*
 * Sends an observed route by invoking the client's RouteObserved with the command fields and body.
 * The base HandleCommand disposes the response and reduces it to status, retry delay and request
 * URI.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using Telrario.TeamServer.Logs;
using MediatR;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendObservedRouteHandler : TeamServerCommandHandler,
        IRequestHandler<SendObservedRouteCommand, ITeamServerCommandResult>
    {
        public async Task<ITeamServerCommandResult> Handle(SendObservedRouteCommand request,
            CancellationToken cancellationToken)
        {
            return await HandleCommand(
                async () =>
                {
                    return await request.Client.RouteObserved(
                        request.ServerHostName, request.ServerPath, request.ServerType,
                        request.AppLanguage, request.AppName, request.AppPath,
                        request.RequestBody).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }
    }
}
