/*
 * Handles a MediatR command that sends an agent's effective-configuration report for one
 * application to TeamServer and maps the response into a command result. On each request the
 * handler gets a client from the cache, awaits its EffectiveConfig call, then copies the HTTP
 * status fields and the body's success flag and messages into a TeamServerCommandResult.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendEffectiveConfig
    {
        public SendEffectiveConfig()
        {
        }

        /// <summary>
        /// Fields of the request that Handler reads and passes to the client call.
        /// </summary>
        public record Command(string ServerHostName, string ServerPath, string ServerType, string AppLanguage, string AppName, string AppPath, Clients.TeamServer.Models.EffectiveConfig.AgentEffectiveConfigReport AgentConfigReport) : IRequest<ITeamServerCommandResult>;

        public class Handler : IRequestHandler<Command, ITeamServerCommandResult>
        {
            /// <summary>
            /// Asked for a client on every Handle call rather than holding one client.
            /// </summary>
            private readonly ITeamServerClientCache _clientCache;

            public Handler(ITeamServerClientCache clientCache)
            {
                _clientCache = clientCache;
            }

            public async Task<ITeamServerCommandResult> Handle(Command request, CancellationToken cancellationToken)
            {
                // Several request fields are passed positionally, so their order must match the
                // parameters of EffectiveConfig.
                var teamServerResult = await _clientCache.Get().EffectiveConfig(request.ServerHostName, request.ServerPath, request.ServerType, request.AppLanguage, request.AppName, request.AgentConfigReport);
                return new TeamServerCommandResult
                {
                    IsSuccessStatusCode = teamServerResult.IsSuccessStatusCode,
                    StatusCode = teamServerResult.StatusCode,
                    RetryAfterHeaderValue = teamServerResult.RetryAfterHeaderValue,
                    RequestUri = teamServerResult.RequestUri,
                    TeamServerSuccess = teamServerResult.Content?.Success,
                    TeamServerMessages = teamServerResult.Content?.Messages
                };
            }
        }
    }
}
