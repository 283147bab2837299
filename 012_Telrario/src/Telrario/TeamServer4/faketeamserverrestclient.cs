/*
 * Implements the rest client interface with empty methods, so routes passed to it are discarded
 * and disposing it releases nothing.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System.Net.Http;
using System.Net.Http.Headers;
using DalteNo.CommonConfig;
using System.Diagnostics.CodeAnalysis;

namespace Telrario.TeamServer4
{
    public class FakeTeamServerRestClient : ITeamServerRestClient
    {
        public void EnqueueRouteObserved(ObservedRouteDTO observedRoute)
        {
        }
        public void Dispose()
        {
        }
    }
}
