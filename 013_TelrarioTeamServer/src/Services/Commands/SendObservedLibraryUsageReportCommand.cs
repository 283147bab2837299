/*
 * A MediatR command that carries an observed library usage report. The constructor copies the
 * host, server, language and application fields from the DTO into the base properties, and builds
 * the request body model from the same DTO, so both describe one report.
 */
using System.Net.Http;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using Telrario.TeamServer.Clients.TeamServer;
using MediatR;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendObservedLibraryUsageReportCommand : TeamServerCommand<Clients.TeamServer.Models.ObservedLibraryUsageReport>
    {
        public SendObservedLibraryUsageReportCommand(ITeamServerClient client,
            Common.SensorsMessages.ObservedLibraryUsageReportDTO observedLibraryUsageReport) : base(client)
        {
            AppName = observedLibraryUsageReport.AppName;
            ServerHostName = observedLibraryUsageReport.ServerHostName;
            ServerPath = observedLibraryUsageReport.ServerPath;
            ServerType = observedLibraryUsageReport.ServerType;
            AppLanguage = observedLibraryUsageReport.AppLanguage;
            AppPath = observedLibraryUsageReport.AppPath;

            RequestBody = new Clients.TeamServer.Models.ObservedLibraryUsageReport(observedLibraryUsageReport);
        }
    }
}
