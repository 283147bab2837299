using System;
using System.Net;
using System.Collections.Generic;

namespace Telrario.TeamServer.Services.Commands
{
    /// <summary>
    /// Every property is required, so an initializer must set each one. TeamServerSuccess and
    /// RetryAfterHeaderValue may still be null.
    /// </summary>
    public class TeamServerCommandResult
        : ITeamServerCommandResult
    {
        public required bool IsSuccessStatusCode { get; init; }

        public required HttpStatusCode StatusCode { get; init; }

        public required Uri RequestUri { get; init; }

        public required TimeSpan? RetryAfterHeaderValue { get; set; }


        public required bool? TeamServerSuccess { get; set; }

        public required IList<string> TeamServerMessages { get; set; }
    }
}
