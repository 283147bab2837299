/*
 * Keeps a lock-guarded list of pausable clients. When one client reports a failing response, every
 * other registered client is told to pause with the same status code and message.
 */
using System.Collections.Generic;
using System.Net;
using Telrario.TeamServer;

namespace Telrario.TeamServer4
{
    public class PausableTeamServerClientNotifier : IPausableTeamServerClientNotifier
    {
        // see implantation of PauseClients for use
        private readonly List<IPausableTeamServerClient> clients = new List<IPausableTeamServerClient>();

        public void AddClient(IPausableTeamServerClient pausableClient)
        {
            lock (clients)
            {
                clients.Add(pausableClient);
            }
        }

        public void PauseClients(IPausableTeamServerClient source, HttpStatusCode responseCode, string errorMessage)
        {
            lock (clients)
            {
                foreach (var client in clients)
                {
                    // Interface-typed != compares references, so only the reporting instance is
                    // skipped. PauseCommunication runs while the lock is held, so AddClient waits
                    // until all clients have been paused.
                    if (source != client)
                    {
                        client.PauseCommunication(responseCode, errorMessage);
                    }
                }
            }
        }
    }

}
