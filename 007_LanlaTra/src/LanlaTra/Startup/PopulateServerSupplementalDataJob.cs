/*
 * A one-time background job that sends the sensors environment's server info and supplemental data
 * to the team server as a ServerUpdateRequest, then logs the response status. When a service is
 * detected, it sends nothing and only logs that the service handles it.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;
using LanlaTra.Utilities;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Startup
{
	public class PopulateServerSupplementalDataJob : OneTimeBackgroundJob
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("PopulateServerSupplementalDataJob");

		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly ITeamServerCommunication _teamServerCommunication;
		private readonly bool _runningWithService;

		public override string Name => nameof(PopulateServerSupplementalDataJob);

		public PopulateServerSupplementalDataJob(ISensorsEnvironment sensorsEnvironment,
			ITeamServerCommunication teamServerCommunication, IRuntimeUtil runtimeUtil)
		{
			_sensorsEnvironment = sensorsEnvironment;
			_teamServerCommunication = teamServerCommunication;
			// Service detection is read once here, so ProcessOnce never re-checks it.
			_runningWithService = runtimeUtil.IsRunningWithService();
		}

		protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (_runningWithService)
			{
				Logger.Debug("Detected executing with service, populating supplemental data will be delegated to service.");
				return;
			}

			// Server info and supplemental data are read at run time, not at construction, so the
			// request carries their values as of when the job runs.
			var requestServer = _sensorsEnvironment.ServerInfo;
			var supplementalData = _sensorsEnvironment.SupplementalData;

			var request = new ServerUpdateRequest(requestServer, supplementalData);
			var response = await _teamServerCommunication.SendRequest(request, cancellationToken);

			// The ?. lets a null response log an empty status instead of throwing.
			Logger.Debug(() => $"Completed updating server with supplemental data (Status: '{response?.Status}').");
		}
	}
}
