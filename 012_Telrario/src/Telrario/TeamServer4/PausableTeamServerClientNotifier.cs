/*
 * Keeps a lock-guarded list of pausable clients. When one client reports an error, every other
 * registered client is told to pause with the same status code and message.
 */
using System.Collections.Generic;
using System.Net;
using DalteNo.Utilities;

namespace Telrario.TeamServer4
{
  public class PausableTeamServerClientNotifier : IPausableTeamServerClientNotifier
  {
    private readonly List<IPausableTeamServerClient> _pausableClients = new List<IPausableTeamServerClient>();

    public void AddClient(IPausableTeamServerClient pausableClient)
    {
      lock (_pausableClients)
      {
        _pausableClients.Add(pausableClient);
      }
    }

    public void PauseClients(IPausableTeamServerClient source, HttpStatusCode responseCode, string errorMessage)
    {
      lock (_pausableClients)
      {
        foreach (var client in _pausableClients)
        {
          // The source is skipped because the reporting client pauses itself before it calls the
          // notifier. The list stays locked while each client's PauseCommunication runs.
          if (client != source)
          {
            client.PauseCommunication(responseCode, errorMessage);
          }
        }
      }
    }
  }
}
