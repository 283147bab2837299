/*
 * A MediatR command that carries an application inventory report: the constructor copies the
 * routing fields from the DTO into the base command properties and wraps the same DTO in the
 * client model used as the request body.
 */
using System.Net.Http;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using Telrario.TeamServer.Clients.TeamServer;
using MediatR;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendApplicationInventoryCommand : TeamServerCommand<Clients.TeamServer.Models.ApplicationInventory>
    {
        public SendApplicationInventoryCommand(ITeamServerClient client,
            Common.SensorsMessages.ApplicationInventoryDTO appInventory) : base(client)
        {
            AppName = appInventory.AppName;
            ServerHostName = appInventory.ServerHostName;
            ServerPath = appInventory.ServerPath;
            ServerType = appInventory.ServerType;
            AppLanguage = appInventory.AppLanguage;
            AppPath = appInventory.AppVirtualPath;

            RequestBody = new Clients.TeamServer.Models.ApplicationInventory(appInventory);
        }
    }
}
