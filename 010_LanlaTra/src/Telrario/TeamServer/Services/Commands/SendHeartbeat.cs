/*
 * Sends a heartbeat to the TeamServer through MediatR: the command record carries six strings, and
 * the handler takes a client from the injected cache and passes those strings to its Heartbeat
 * call in the same order. The handler then turns the response into an ITeamServerCommandResult.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
	public static class SendHeartbeat
	{
		/// <summary>
		/// The command needed to send a heartbeat poll to the TeamServer.
		/// </summary>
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

			/// <summary>
			/// Handles executing the command to poll a heartbeat from the TeamServer.
			/// </summary>
			public async Task<ITeamServerCommandResult> Handle(
				Command request,
				CancellationToken cancellationToken
			)
			{
				// The client is fetched from the cache on every call rather than being kept in a
				// field.
				var client = _clientCache.Get();
				var response = await client.Heartbeat(
					request.ServerHostName,
					request.ServerPath,
					request.ServerType,
					request.AppLanguage,
					request.AppName,
					request.AppPath
				);

				// When the response has no Content, TeamServerSuccess and TeamServerMessages come
				// out null instead of throwing. The status fields are still copied.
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
