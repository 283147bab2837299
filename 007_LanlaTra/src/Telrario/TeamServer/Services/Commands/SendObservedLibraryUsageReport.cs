/*
 * Sends observed library usage to the TeamServer through MediatR. Handler takes a client from the
 * shared cache, sends the mapped report and turns the HTTP response into a command result, so an
 * unsuccessful status comes back as data.
 */
using Telrario.TeamServer.Clients.TeamServer;
using Telrario.TeamServer.Clients.TeamServer.Models;
using MediatR;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer.Services.Commands;

public static class SendObservedLibraryUsageReport
{
    public record Command(string ServerHostName,
                          string ServerPath,
                          string ServerType,
                          string AppLanguage,
                          string AppName,
                          string AppPath,
                          IReadOnlyCollection<Observation> Observations)
        : IRequest<ITeamServerCommandResult>;

    /// <summary>
    /// One observation, copied one-to-one into a LibraryUsageObservation with its Id and Names as
    /// given.
    /// </summary>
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
            // A client is fetched from the cache on each call, and ToList turns the projection
            // into a concrete list; two observations give a two-element report.
            var response = await _clientCache.Get().LibraryUsage(
                request.ServerHostName,
                request.ServerPath,
                request.ServerType,
                request.AppLanguage,
                request.AppName,
                new ObservedLibraryUsageReport
                {
                    Observations = request.Observations.Select(x => new LibraryUsageObservation
                    {
                        Id = x.Id, Names = x.Names
                    }).ToList()
                });

            // Content is null-checked, so without a parsed body TeamServerSuccess and
            // TeamServerMessages stay null while status, Retry-After and URI are still reported.
            return new TeamServerCommandResult
            {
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
