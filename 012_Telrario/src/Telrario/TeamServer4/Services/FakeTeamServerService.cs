/*
 * Implements the team server service with methods that do nothing, so enqueued routes and
 * inventories are discarded and Dispose releases nothing.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using System;

namespace Telrario.TeamServer4.Services
{
  public class FakeTeamServerService : ITeamServerService, IDisposable
  {
    public void EnqueueRouteObserved(ObservedRouteDTO observedRoute, IRequestApplicationInfo appInfo)
    {
      // nop
    }

    public void EnqueueApplicationInventory(ApplicationInventoryDTO appInventory, IRequestApplicationInfo appInfo)
    {
      // nop
    }

    public void Dispose()
    {
      // nop
    }
  }
}
