using System;
using System.Collections.Generic;
using System.Net;

#nullable enable

namespace Telrario.TeamServer.Services.Commands
{
    public class TeamServerCommandResult : ITeamServerCommandResult
    {
        public required bool IsSuccessStatusCode { get; init; }

        public required HttpStatusCode StatusCode { get; init; }

        public required Uri RequestUri { get; init; }

        /// <summary>
        /// Stays null when the reply carried no Retry-After header or gave it as a date rather than
        /// a delay.
        /// </summary>
        public required TimeSpan? RetryAfterHeaderValue { get; set; }

        public required bool? TeamServerSuccess { get; set; }

        public required IList<string> TeamServerMessages { get; set; }
    }
}
