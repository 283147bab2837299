/*
 * A MediatR command for an observed route: it copies the routing fields from the route DTO into
 * the shared command properties and wraps the DTO in the client's ObservedRoute model as the body.
 */
using System.Net.Http;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using Telrario.TeamServer.Clients.TeamServer;
using MediatR;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendObservedRouteCommand : TeamServerCommand<Clients.TeamServer.Models.ObservedRoute>
    {
        public SendObservedRouteCommand(ITeamServerClient client,
            Common.SensorsMessages.ObservedRouteDTO observedRoute) : base(client)
        {
            AppName = observedRoute.AppName;
            ServerHostName = observedRoute.ServerHostName;
            ServerPath = observedRoute.ServerPath;
            ServerType = observedRoute.ServerType;
            AppLanguage = observedRoute.AppLanguage;
            AppPath = observedRoute.AppPath;

            RequestBody = new Clients.TeamServer.Models.ObservedRoute(observedRoute);
        }
    }
}
