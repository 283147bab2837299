/*
 * Runs the team server service as a processing server: Process awaits the service's Start with the
 * given cancellation token, so the run lasts as long as Start does.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using Telrario.TeamServer.Services;

namespace LanlaTra.Product.Shared.Reporting
{
	public class TeamServerServiceProcessingServer : IProcessingServer
	{
		public string Name { get; } = nameof(TeamServerServiceProcessingServer);

		private readonly ITeamServerService _teamServerService;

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
