/*
 * Holds the outcome of a team server call, which stays readable after the HTTP response is
 * disposed.
 */
using System;
using System.Net;

namespace Telrario.TeamServer4.Services.Commands
{
    public class TeamServerCommandResult : ITeamServerCommandResult
    {
        public bool IsSuccessStatusCode { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public Uri RequestUri { get; set; }

        public TimeSpan? RetryAfterHeaderValue { get; set; }
    }
}
