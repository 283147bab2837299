/*
 * Lets a TeamServer service run as a processing server: Process starts the injected service with
 * the given cancellation token and completes when the task returned by Start completes.
 */
namespace LanlaTra.Product.Shared.Reporting
{
    using System.Threading;
    using System.Threading.Tasks;

    using DalteNo.Processing;
    using Telrario.TeamServer.Services;

    public class TeamServerServiceProcessingServer : IProcessingServer
    {
        public string Name { get; } = "TeamServerServiceProcessingServer";

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            await _teamServerService.Start(cancellationToken);
        }

        public TeamServerServiceProcessingServer(ITeamServerService teamServerService)
        {
            _teamServerService = teamServerService;
        }

        private readonly ITeamServerService _teamServerService;
    }
}
