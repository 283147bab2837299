using System;
using DalteNo.SensorsMessages;

namespace Telrario.TeamServer4
{
    /// <summary>
    /// Queues observed routes for sending to the server; Dispose stops the sending.
    /// Written from its callers.
    /// </summary>
    public interface ITeamServerRestClient : IDisposable
    {
        void EnqueueRouteObserved(ObservedRouteDTO observedRoute);
    }
}
