/*
 * Turns a MediatR command describing one observed HTTP route into a RouteObserved call on the team
 * server client, then copies the response's status, retry and content fields into a command
 * result. The handler gets the client cache through its constructor and calls Get on it for every
 * request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Clients.TeamServer.Models;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
    public static class SendObservedRoute
    {
        /// <summary>
        /// Carries everything one route report needs; MediatR dispatches it to Handler below.
        /// </summary>
        public record Command(
            string ServerHostName,
            string ServerPath,
            string ServerType,
            string AppLanguage,
            string AppName,
            string AppPath,
            string SessionId,
            IReadOnlyCollection<Source> Sources,
            string Signature,
            string Verb,
            string Url) : IRequest<ITeamServerCommandResult>;

        /// <summary>
        /// Each Name and Type pair is copied into an EventSource, in the order of the input
        /// collection.
        /// </summary>
        public record Source(string Name, string Type);

        public class Handler : IRequestHandler<Command, ITeamServerCommandResult>
        {
            private readonly ITeamServerClientCache _clientCache;

            public Handler(ITeamServerClientCache clientCache)
            {
                _clientCache = clientCache;
            }

            public async Task<ITeamServerCommandResult> Handle(Command request, CancellationToken cancellationToken)
            {
                // Server and application fields go as separate arguments, while session, verb,
                // URL, signature and sources go into the ObservedRoute body; an empty Sources
                // collection yields an empty list.
                var response = await _clientCache.Get().RouteObserved(
                    request.ServerHostName,
                    request.ServerPath,
                    request.ServerType,
                    request.AppLanguage,
                    request.AppName,
                    new ObservedRoute
                    {
                        SessionId = request.SessionId,
                        Verb = request.Verb,
                        Url = request.Url,
                        Signature = request.Signature,
                        Sources = request.Sources.Select(x => new EventSource
                        {
                            Name = x.Name,
                            Type = x.Type
                        }).ToList()
                    });

                // Status and URI fields are always copied; when the response has no content,
                // TeamServerSuccess and TeamServerMessages stay null rather than defaulting.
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
}
