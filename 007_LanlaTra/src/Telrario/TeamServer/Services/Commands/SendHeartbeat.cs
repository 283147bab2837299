/*
 * Sends a heartbeat describing a server and an application to the team server through a MediatR
 * command and handler, then turns the HTTP response into a command result. The handler asks the
 * injected cache for a client on each call, awaits the heartbeat request, and copies the status
 * details and any response body fields into the result.
 */
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.RestEase;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
    public static class SendHeartbeat
    {
        public record Command(
            string ServerHostName,
            string ServerPath,
            string ServerType,
            string AppLanguage,
            string AppName,
            string AppPath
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
                // The client is fetched from the cache on every call, so each heartbeat uses
                // whatever client the cache returns at that moment.
                var response = await _clientCache.Get().Heartbeat(
                    request.ServerHostName,
                    request.ServerPath,
                    request.ServerType,
                    request.AppLanguage,
                    request.AppName
                );

                // When the response has no content, TeamServerSuccess and TeamServerMessages stay
                // null rather than throwing, while the status fields are still filled in.
                return new TeamServerCommandResult() {
                    IsSuccessStatusCode = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode,
                    RetryAfterHeaderValue = response.RetryAfterHeaderValue,
                    RequestUri = response.RequestUri,
                    TeamServerSuccess = response.Content?.Success,
                    TeamServerMessages = response.Content?.Messages
                };
            }
        }
    }
}
