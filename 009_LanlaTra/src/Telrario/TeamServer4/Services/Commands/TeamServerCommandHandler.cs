/*
 * Awaits the supplied HTTP call and copies the response's success flag, status code, Retry-After
 * delay and request URI into a new result. The response is then disposed.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Services.Commands
{
    public abstract class TeamServerCommandHandler
    {
        protected async Task<ITeamServerCommandResult> HandleCommand(Func<Task<HttpResponseMessage>> func)
        {
            // The using block disposes the response on return, so the result holds copied values
            // and no reference to the response.
            using (var responseMessage = await func().ConfigureAwait(false))
            {
                // RetryAfter?.Delta is null when the header is missing or gives a date rather than
                // a delay.
                return new TeamServerCommandResult
                {
                    IsSuccessStatusCode = responseMessage.IsSuccessStatusCode,
                    StatusCode = responseMessage.StatusCode,
                    RetryAfterHeaderValue = responseMessage.Headers.RetryAfter?.Delta,
                    RequestUri = responseMessage.RequestMessage.RequestUri
                };
            }
        }
    }
}
