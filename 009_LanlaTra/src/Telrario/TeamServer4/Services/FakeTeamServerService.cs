/*
 * Implements the team-server service with no-op members: observed routes and application inventory
 * passed in are discarded, nothing is sent, and disposing releases nothing.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using System;
using DalteNo.TeamServerMessages;

namespace Telrario.TeamServer4.Services
{
    public class FakeTeamServerService : ITeamServerService, IDisposable
    {
        public void EnqueueRouteObserved(ObservedRouteDTO observedRoute, IRequestApplicationInfo appInfo)
        {
        }
        public void EnqueueApplicationInventory(ApplicationInventoryDTO appInventory, IRequestApplicationInfo appInfo)
        {
        }
        public void Dispose()
        {
        }
    }
}
