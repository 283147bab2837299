/*
 * Runs the supplied HTTP call, copies its status, Retry-After delay and request URI into a result,
 * then disposes the response.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Services.Commands
{
	public abstract class TeamServerCommandHandler
	{
		protected async Task<ITeamServerCommandResult> HandleCommand(Func<Task<HttpResponseMessage>> func)
		{
			using (var response = await func().ConfigureAwait(continueOnCapturedContext: false))
			{
				// A Retry-After header given as a date rather than seconds leaves Delta null.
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
