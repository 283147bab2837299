/*
 * Reports an observed HTTP route to the team server as a MediatR request. A caller sends a
 * Command, and its Handler gets a client from the client cache, copies the request fields into an
 * ObservedRoute payload, and calls RouteObserved. The HTTP outcome and the team server's own
 * success flag and messages come back as an ITeamServerCommandResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Clients.TeamServer;
using Telrario.TeamServer.Clients.TeamServer.Models;
using JetBrains.Annotations;
using MediatR;
using ObservedRoute = Telrario.TeamServer.Clients.TeamServer.Models.ObservedRoute;

namespace Telrario.TeamServer.Services.Commands
{
    public static class SendObservedRoute
    {
        [PublicAPI]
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
        /// Name and Type are copied one-to-one into the client's EventSource model.
        /// </summary>
        [PublicAPI]
        public record Source(
            string Name,
            string Type);

        [PublicAPI]
        public class Handler : IRequestHandler<Command, ITeamServerCommandResult>
        {
            private readonly ITeamServerClientCache _clientCache;

            public Handler(ITeamServerClientCache clientCache)
            {
                _clientCache = clientCache;
            }

            public async Task<ITeamServerCommandResult> Handle(Command request, CancellationToken cancellationToken)
            {
                // Get() runs on every request, so each call uses whatever client the cache holds
                // at that moment. Each Source becomes a new EventSource; an empty Sources gives an
                // empty list, and a null one makes Select throw.
                var result = await _clientCache.Get()
                    .RouteObserved(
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
                            Sources = request.Sources.Select(x => new EventSource {Name = x.Name, Type = x.Type}).ToList(),
                            Signature = request.Signature,
                        }
                    );

                // The null-conditional reads let a response without content yield null Success and
                // Messages, while the status fields are still copied.
                return new TeamServerCommandResult
                {
                    IsSuccessStatusCode = result.IsSuccessStatusCode,
                    StatusCode = result.StatusCode,
                    RetryAfterHeaderValue = result.RetryAfterHeaderValue,
                    RequestUri = result.RequestUri,
                    TeamServerSuccess = result.Content?.Success,
                    TeamServerMessages = result.Content?.Messages
                };
            }
        }
    }
}
