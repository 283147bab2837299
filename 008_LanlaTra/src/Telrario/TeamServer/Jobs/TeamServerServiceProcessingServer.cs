/*
 * Adapts the Team Server service into a processing server. Process awaits the service's Start with
 * the given token and ignores the context, so its task completes or fails exactly when Start does.
 */
using DalteNo.Processing;
using Telrario.TeamServer.Services;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer.Jobs
{
    public class TeamServerServiceProcessingServer : IProcessingServer
    {
        private readonly ITeamServerService _teamServerService;

        public string Name { get; } = "TeamServerServiceProcessingServer";

        public TeamServerServiceProcessingServer(ITeamServerService teamServerService)
        {
            _teamServerService = teamServerService;
        }

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            await _teamServerService.Start(cancellationToken);
        }
    }
}
