/*
 * A shared base for the command handlers. HandleCommand runs the supplied send delegate, disposes
 * the HttpResponseMessage, and returns a plain result holding the success flag, status code, delta
 * Retry-After and request URI.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using DalteNo.ServiceAbstractions;
using DalteNo.Utilities;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
    public abstract class TeamServerCommandHandler
    {
        protected async Task<ITeamServerCommandResult> HandleCommand(
            Func<Task<HttpResponseMessage>> func)
        {
            using (var response = await func().ConfigureAwait(false))
            {
                return new TeamServerCommandResult
                {
                    IsSuccessStatusCode = response.IsSuccessStatusCode,
                    StatusCode = response.StatusCode,
                    RetryAfterHeaderValue = response.Headers.RetryAfter?.Delta,
                    RequestUri = response.RequestMessage.RequestUri
                };
            }
        }
    }
}
