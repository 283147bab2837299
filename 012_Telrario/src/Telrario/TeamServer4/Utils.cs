/*
 * Lets a client pause its communication for a status code and message, and lets a notifier
 * register clients and pause them, passing the client that triggered the pause.
 */
using System.Collections.Concurrent;
using System.Net;

namespace Telrario.TeamServer4
{
    public interface IPausableTeamServerClient
    {
        void PauseCommunication(HttpStatusCode responseCode, string errorMessage);
    }

    public interface IPausableTeamServerClientNotifier
    {
        void AddClient(IPausableTeamServerClient pausableClient);

        void PauseClients(IPausableTeamServerClient source, HttpStatusCode responseCode, string errorMessage);
    }
}
