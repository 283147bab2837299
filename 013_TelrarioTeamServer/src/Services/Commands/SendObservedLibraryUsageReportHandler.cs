/*
 * Handles SendObservedLibraryUsageReportCommand by calling the client's LibraryUsage with the
 * command's six routing strings and its body, in that order. The response is then converted
 * through the base HandleCommand, and the cancellation token goes unused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using Telrario.TeamServer.Logs;
using MediatR;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Services.Commands
{
    public class SendObservedLibraryUsageReportHandler : TeamServerCommandHandler,
        IRequestHandler<SendObservedLibraryUsageReportCommand, ITeamServerCommandResult>
    {
        public async Task<ITeamServerCommandResult> Handle(SendObservedLibraryUsageReportCommand request,
            CancellationToken cancellationToken)
        {
            return await HandleCommand(
                async () =>
                {
                    return await request.Client.LibraryUsage(
                        request.ServerHostName, request.ServerPath, request.ServerType,
                        request.AppLanguage, request.AppName, request.AppPath,
                        request.RequestBody).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }
    }
}
