/*
 * Defines the outcome shape that the queue processor reads to decide on retrying, pausing or
 * dropping a command.
 */
using System;
using System.Net;

namespace Telrario.TeamServer4.Services.Commands
{
	public interface ITeamServerCommandResult
	{
		bool IsSuccessStatusCode { get; }
		HttpStatusCode StatusCode { get; }
		/// <summary>
		/// Null when the header is missing or in date form.
		/// </summary>
		TimeSpan? RetryAfterHeaderValue { get; }
		Uri RequestUri { get; }
	}

	public class TeamServerCommandResult : ITeamServerCommandResult
	{
		public bool IsSuccessStatusCode { get; set; }
		public HttpStatusCode StatusCode { get; set; }
		public TimeSpan? RetryAfterHeaderValue { get; set; }
		public Uri RequestUri { get; set; }
	}
}
