/*
 * Handles a SendObservedRouteCommand by passing the command's server fields, app fields and body
 * to RouteObserved on the command's own client. The base HandleCommand then turns the HTTP
 * response into a result.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Services.Commands
{
    public class SendObservedRouteHandler : TeamServerCommandHandler, MediatR.IRequestHandler<SendObservedRouteCommand,ITeamServerCommandResult>
    {
        public async Task<ITeamServerCommandResult> Handle(SendObservedRouteCommand request,CancellationToken cancellationToken)
            => await HandleCommand(async () => await request.Client.RouteObserved(request.ServerHostName,request.ServerPath,request.ServerType,request.AppLanguage,request.AppName,request.AppPath,request.RequestBody).ConfigureAwait(false)).ConfigureAwait(false);
    }
}
