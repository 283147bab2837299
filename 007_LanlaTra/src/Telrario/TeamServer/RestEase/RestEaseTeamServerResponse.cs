using System;
using System.Net;

namespace Telrario.TeamServer.RestEase
{
    /// <summary>
    /// Status-only reply; the body is ignored and RequestUri may be null.
    /// </summary>
    public record RestEaseTeamServerResponse(bool IsSuccessStatusCode, HttpStatusCode StatusCode, TimeSpan? RetryAfterHeaderValue, Uri? RequestUri);
}
