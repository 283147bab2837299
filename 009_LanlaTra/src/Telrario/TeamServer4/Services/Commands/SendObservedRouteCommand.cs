/*
 * Builds a command that carries an observed route, copying the same identifying fields as the
 * inventory command from the DTO and wrapping the DTO in the route body model.
 */
using DalteNo.SensorsMessages;
using Telrario.TeamServer4.Clients.TeamServer;
using Telrario.TeamServer4.Clients.TeamServer.Models;

using RouteModel = Telrario.TeamServer4.Clients.TeamServer.Models.ObservedRoute;

namespace Telrario.TeamServer4.Services.Commands
{
    public class SendObservedRouteCommand : TeamServerCommand<RouteModel>
    {
        public SendObservedRouteCommand(ITeamServerClient client, ObservedRouteDTO observedRoute) : base(client)
        {
            AppName = observedRoute.AppName;
            ServerHostName = observedRoute.ServerHostName;
            ServerPath = observedRoute.ServerPath;
            ServerType = observedRoute.ServerType;
            AppLanguage = observedRoute.AppLanguage;
            AppPath = observedRoute.AppPath;
            RequestBody = new RouteModel(observedRoute);
        }
    }
}
