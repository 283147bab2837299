using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Platform;
using LanlaTra.Utilities;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.BackgroundJobs
{
	/// <summary>
	/// This background job collects the server supplemental data (machine ID) and persists it in TS
	/// </summary>
	public class PopulateServerSupplementalDataJob : OneTimeBackgroundJob
	{
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly ITeamServerCommunication _teamServerCommunication;
		private readonly bool _runningWithService;
		private static readonly ILogger Logger = NLogManager.CreateLogger("PopulateServerSupplementalDataJob");

		public override string Name { get; } = "PopulateServerSupplementalDataJob";

		public PopulateServerSupplementalDataJob(
			ISensorsEnvironment sensorsEnvironment,
			ITeamServerCommunication teamServerCommunication,
			IRuntimeUtil runtimeUtil
			)
		{
			_sensorsEnvironment = sensorsEnvironment;
			_teamServerCommunication = teamServerCommunication;

			_runningWithService = runtimeUtil.IsRunningWithService();
		}

		/// <summary>
		/// Runs once. When a service is present it sends this data itself, so sending here too
		/// would duplicate the update.
		/// </summary>
		protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (_runningWithService)
			{
				Logger.Debug("Detected executing with service, populating supplemental data will be delegated to service.");
				return;
			}

			// The first time we send the server update, we'll populate the server with supplemental data
			// This is a one time task since this data (i.e. machine ID) won't ever change
			var server = _sensorsEnvironment.ServerInfo;
			var supplementalData = _sensorsEnvironment.SupplementalData;

			var request = new ServerUpdateRequest(server, supplementalData);
			// The response may be null, which is why the log below reads Status through a
			// null-conditional.
			var response = await _teamServerCommunication.SendRequest(request, cancellationToken);

			// The lambda delays building the message until debug logging is actually enabled.
			Logger.Debug(() => $"Completed updating server with supplemental data (Status: '{response?.Status}').");
		}
	}
}
