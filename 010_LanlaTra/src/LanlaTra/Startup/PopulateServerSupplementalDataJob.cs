/*
 * Background job that runs once and sends this server's info and supplemental data to TeamServer
 * as a server update request. When the sensor runs alongside the service, the job sends nothing
 * and only logs that the service handles it. The service check is done once, in the constructor.
 */
using DalteNo.Processing;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;
using LanlaTra.Utilities;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using System.Threading.Tasks;

namespace LanlaTra.Startup
{
	/// <summary>Sends a update organizational server request to populate supplemental information about this server</summary>
	public class PopulateServerSupplementalDataJob : OneTimeBackgroundJob
	{
		private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(PopulateServerSupplementalDataJob));

		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly ITeamServerCommunication _teamServerCommunication;
		private readonly bool _runningWithService;

		/// <inheritdoc />
		public override string Name => nameof(PopulateServerSupplementalDataJob);

		/// <summary>Constructor</summary>
		/// <param name="sensorsEnvironment">Provides information about the sensor and where it is running</param>
		/// <param name="teamServerCommunication">Communication mechanism with TeamServer</param>
		/// <param name="runtimeUtil">To check for telrario service process</param>
		public PopulateServerSupplementalDataJob(ISensorsEnvironment sensorsEnvironment, ITeamServerCommunication teamServerCommunication, IRuntimeUtil runtimeUtil)
		{
			_sensorsEnvironment = sensorsEnvironment;
			_teamServerCommunication = teamServerCommunication;
			// Evaluated only at construction; a later change in whether the service is running is
			// not seen by this job.
			_runningWithService = runtimeUtil.IsRunningWithService();
		}

		/// <inheritdoc />
		protected override async Task ProcessOnce(System.Threading.CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (!_runningWithService)
			{
				var request = new ServerUpdateRequest(_sensorsEnvironment.ServerInfo, _sensorsEnvironment.SupplementalData);
				// The job's cancellation token is passed on, so cancelling the job can abort the
				// pending request.
				var response = await _teamServerCommunication.SendRequest(request, cancellationToken);
				// The null-conditional keeps a null response from throwing while the status is
				// logged.
				Logger.Debug("Completed updating server with supplemental data (Status: '{0}').", response?.Status);
			}
			else
			{
				Logger.Debug("Detected executing with service, populating supplemental data will be delegated to service.");
			}
		}
	}
}
