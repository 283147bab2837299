/*
 * Forwards observed library usage for one application to the team server as a MediatR request. The
 * Command carries the server and application identity plus the observations. Its Handler turns
 * each Observation into a LibraryUsageObservation, sends the report through a client taken from
 * the cache, and maps the HTTP response into an ITeamServerCommandResult.
 */
namespace Telrario.TeamServer.Services.Commands
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Telrario.TeamServer.Clients.TeamServer.Models;
    using MediatR;

    public static class SendObservedLibraryUsageReport
    {
        public record Command(
            string ServerHostName,
            string ServerPath,
            string ServerType,
            string AppLanguage,
            string AppName,
            string AppPath,
            IReadOnlyCollection<Observation> Observations)
            : IRequest<ITeamServerCommandResult>;

        public record Observation(string Id, IReadOnlyCollection<string> Names);

        public class Handler : IRequestHandler<Command, ITeamServerCommandResult>
        {
            private readonly ITeamServerClientCache _clientCache;

            public Handler(ITeamServerClientCache clientCache)
            {
                _clientCache = clientCache;
            }

            public async Task<ITeamServerCommandResult> Handle(Command request, CancellationToken cancellationToken)
            {
                // The client is looked up from the cache on each call rather than kept in a field.
                var client = _clientCache.Get();

                // Observations are mapped one-to-one into a list in their original order, so an
                // empty collection sends an empty report.
                var report = new ObservedLibraryUsageReport
                {
                    Observations = request.Observations
                        .Select(x => new LibraryUsageObservation { Id = x.Id, Names = x.Names })
                        .ToList()
                };

                var response = await client.LibraryUsage(
                    request.ServerHostName,
                    request.ServerPath,
                    request.ServerType,
                    request.AppLanguage,
                    request.AppName,
                    report);

                // When the response has no content, TeamServerSuccess and TeamServerMessages are
                // null, but the status fields are still filled from the response.
                return new TeamServerCommandResult
                {
                    IsSuccessStatusCode = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode,
                    RetryAfterHeaderValue = response.RetryAfterHeaderValue,
                    RequestUri = response.RequestUri,
                    TeamServerSuccess = response.Content?.Success,
                    TeamServerMessages = response.Content?.Messages,
                };
            }
        }
    }
}
