/*
 * Wraps the team server service as a processing server: Process awaits the service's Start with
 * the caller's cancellation token, so the returned task completes or faults exactly when Start
 * does.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using Telrario.TeamServer.Services;

namespace LanlaTra.Product.Shared.Reporting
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
