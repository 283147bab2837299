/*
 * Sends an application's discovered routes to the team server and turns the HTTP response into a
 * command result. MediatR passes the Command to the handler. The handler unpacks the Command, gets
 * a client from the cache, maps each Route to a DiscoveredRoute, and posts them with the server
 * and app details. It then copies the response's status, retry and content fields into a
 * TeamServerCommandResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Clients.TeamServer.Models;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
    public static class SendApplicationInventory
    {
        public record Command(
            string ServerHostName,
            string ServerPath,
            string ServerType,
            string AppLanguage,
            string AppName,
            string AppPath,
            string SessionId,
            IReadOnlyCollection<Route> Routes
        ) : IRequest<ITeamServerCommandResult>;

        /// <summary>
        /// One discovered route; each one becomes exactly one DiscoveredRoute in the payload.
        /// </summary>
        public record Route(string Signature, string Verb, string Url);

        public class Handler : IRequestHandler<Command, ITeamServerCommandResult>
        {
            private readonly ITeamServerClientCache _clientCache;

            public Handler(ITeamServerClientCache clientCache)
            {
                _clientCache = clientCache;
            }

            public async Task<ITeamServerCommandResult> Handle(Command request, CancellationToken cancellationToken)
            {
                // The discard drops AppPath, so it is never sent to the team server.
                var (serverHostName, serverPath, serverType, appLanguage, appName, _, sessionId, routes) = request;

                // The client is fetched from the cache on every call rather than being kept in a
                // field.
                var client = _clientCache.Get();
                
                // ToList builds the route list once before sending; an empty Routes collection
                // sends an empty list.
                var response = await client.ApplicationInventory(
                    serverHostName,
                    serverPath,
                    serverType,
                    appLanguage,
                    appName,
                    new ApplicationInventory
                    {
                        SessionId = sessionId,
                        Routes = routes.Select(x => new DiscoveredRoute
                        {
                            Signature = x.Signature,
                            Verb = x.Verb,
                            Url = x.Url,
                        }).ToList(),
                    });
                
                // If the response has no Content, TeamServerSuccess and TeamServerMessages are
                // left null rather than throwing.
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
