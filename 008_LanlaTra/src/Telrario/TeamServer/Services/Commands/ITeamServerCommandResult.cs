using System;
using System.Collections.Generic;
using System.Net;


namespace Telrario.TeamServer.Services.Commands
{
	/// <summary>
	/// Response implementation returned from message processors that
	/// extract the pertinent and important information from the raw
	/// response messages that respect a common interface.
	/// </summary>
	/// 
	public interface ITeamServerCommandResult
	{
		/// <summary>
		/// Was the command successful.
		/// </summary>
		/// 
		bool IsSuccessStatusCode { get; }

		/// <summary>
		/// HTTP status code returned from teamserver.
		/// </summary>
		/// 
		HttpStatusCode StatusCode { get; }

		/// <summary>
		/// Url that was requested.
		/// </summary>
		/// 
		Uri RequestUri { get; }

		/// <summary>
		/// HTTP retry after header value.
		/// </summary>
		/// 
		TimeSpan? RetryAfterHeaderValue { get; }

		/// <summary>
		/// Is teamserver response marked as success.
		/// </summary>
		/// 
		bool? TeamServerSuccess { get; set; }

		/// <summary>
		/// teamserver messages
		/// </summary>
		/// 
		IList<string> TeamServerMessages { get; set; }
	}
}
