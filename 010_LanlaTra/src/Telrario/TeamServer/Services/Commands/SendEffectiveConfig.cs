/*
 * Sends an agent's effective configuration report to the team server through MediatR. The Command
 * record carries the server and application identity plus the report, and its Handler takes a
 * client from the shared cache, sends the report, and turns the HTTP response into a command
 * result.
 */
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendEffectiveConfig
    {
        public record Command(
            string ServerHostName,
            string ServerPath,
            string ServerType,
            string AppLanguage,
            string AppName,
            string AppPath,
            AgentEffectiveConfigReport AgentConfigReport
        ) : IRequest<ITeamServerCommandResult>;

        public class Handler : IRequestHandler<Command, ITeamServerCommandResult>
        {
            private readonly ITeamServerClientCache _clientCache;

            public Handler(ITeamServerClientCache clientCache)
            {
                _clientCache = clientCache;
            }

            public async Task<ITeamServerCommandResult> Handle(Command request, CancellationToken cancellationToken)
            {
                // A client is taken from the cache on each call instead of being stored in a
                // field, so each request uses whatever Get returns at that moment.
                var result = await _clientCache.Get().EffectiveConfig(
                    request.ServerHostName,
                    request.ServerPath,
                    request.ServerType,
                    request.AppLanguage,
                    request.AppName,
                    request.AgentConfigReport);

                // Content is null-checked, so a response with no body yields null success and
                // messages while the HTTP status fields are still filled.
                return new TeamServerCommandResult()
                {
                    IsSuccessStatusCode = result.IsSuccessStatusCode,
                    StatusCode = result.StatusCode,
                    RetryAfterHeaderValue = result.RetryAfterHeaderValue,
                    RequestUri = result.RequestUri,
                    TeamServerSuccess = result.Content?.Success,
                    TeamServerMessages = result.Content?.Messages,
                };

            }
        }
    }
}
