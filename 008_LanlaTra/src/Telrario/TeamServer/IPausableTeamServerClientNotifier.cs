/*
 * Collects pausable clients through AddClient; PauseClients takes the originating client plus an
 * HTTP status and message.
 */
using System.Net;

namespace Telrario.TeamServer
{
    public interface IPausableTeamServerClientNotifier
    {
        void AddClient( IPausableTeamServerClient pausableClient );
        void PauseClients( IPausableTeamServerClient source, HttpStatusCode responseCode, string errorMessage );
    }
}
