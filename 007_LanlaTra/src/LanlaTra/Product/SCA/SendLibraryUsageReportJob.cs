/*
 * Background job that reports which library classes the application has used, run on a 30-second
 * Interval. An enabled flag is read from config and refreshed when the relevant keys change. Each
 * enabled run asks the tracker for observations newer than the last report. It sends only if a new
 * assembly has appeared since that report or more than 30 minutes have passed, and there is at
 * least one observation. Sending means enqueuing a Command to the team server client and recording
 * the send time. Dispose unsubscribes from config changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.TeamServerMessages;
using NLog;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands.SendObservedLibraryUsageReport;

namespace LanlaTra.Product.SCA
{
	/// <inheritdoc />
	public class SendLibraryUsageReportJob : IBackgroundJob, IDisposable
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("SendLibraryUsageReportJob");
		private readonly TimeSpan _maxIntervalBetweenReports = TimeSpan.FromMinutes(30);

		/// <inheritdoc />
		public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

		/// <inheritdoc />
		public string Name { get; } = "SendLibraryUsageReportJob";

		/// <summary>
		/// Starts at DateTime.MinValue, so the first enabled run passes the max-interval check and
		/// asks for every observation newer than MinValue.
		/// </summary>
		private DateTime _timeLastReportSent;
		private readonly IAssemblyTracker _assemblyTracker;
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly IAgentLangUtil _agentLangUtil;
		private readonly ITeamServerService _teamServerClient;
		private readonly IConfiguration _config;
		private bool _enabled;

		public SendLibraryUsageReportJob(IAssemblyTracker assemblyTracker, ISensorsEnvironment sensorsEnvironment,
			IAgentLangUtil agentLangUtil, ITeamServerService teamServerClient, IConfiguration config)
		{
			_assemblyTracker = assemblyTracker;
			_sensorsEnvironment = sensorsEnvironment;
			_agentLangUtil = agentLangUtil;
			_teamServerClient = teamServerClient;
			_config = config;
			// The flag is set from current config before subscribing, so the job is correct from
			// construction onward.
			UpdateState();
			_config.ConfigChanged += OnConfigChanged;
		}

		private void UpdateState()
		{
			// Reporting needs assess or inventory enabled, plus the library-usage reporting flag.
			// For example, assess on, inventory off and reporting on gives true, while reporting
			// off gives false whatever the others are.
			_enabled = (_config.GetBoolValue("assess.enable") || _config.GetBoolValue("inventory.enable"))
				&& _config.GetBoolValue("agent.dotnet.library_usage.reporting.enable");
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if (e.ChangedContainsAny(new[] { "assess.enable", "inventory.enable", "agent.dotnet.library_usage.reporting.enable" }))
			{
				UpdateState();
			}
		}

		/// <inheritdoc />
		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			// If this product is not enabled, skip this run.
			if (!_enabled)
			{
				// While disabled the job keeps running and skips; a later config change flips the
				// flag and the next run reports.
				return Task.CompletedTask;
			}

			TimeSpan durationSinceLastReport = DateTime.Now - _timeLastReportSent;

			DateTime timeLastNewAssemblyFound = _assemblyTracker.LastFoundAssemblyTime;

			bool wasNewAssemblyFound = timeLastNewAssemblyFound > _timeLastReportSent;
			// The limit is strict: exactly 30 minutes since the last report does not trigger a
			// send.
			bool wasMaxIntervalReached = durationSinceLastReport > _maxIntervalBetweenReports;

			// Observations are built before the checks below. When a check fails, they are
			// discarded and rebuilt on a later run.
			List<LibraryUsageObservationDTM> libraryUsageObservations =
				_assemblyTracker.GetLibraryUsageObservations(_timeLastReportSent);

			List<Observation> observations = libraryUsageObservations
				.Select(x => new Observation(x.Id, x.Names))
				.ToList();

			// To prevent rapidly repeated calls:
			// Check if either condition is met
			if (!wasNewAssemblyFound && !wasMaxIntervalReached)
			{
				return Task.CompletedTask;
			}

			// Check if there are any observations to send
			if (observations.Count <= 0)
			{
				return Task.CompletedTask;
			}

			Logger.Debug("ObservedLibraryUsageReport - newAssembly: {0}, maxInterval: {1}",
				wasNewAssemblyFound, wasMaxIntervalReached);

			var payload = new Command(
				_sensorsEnvironment.ServerInfo.ServerName,
				_sensorsEnvironment.ServerInfo.ServerPath,
				_sensorsEnvironment.ServerInfo.ServerType,
				_agentLangUtil.GetAgentLanguage(),
				_sensorsEnvironment.AppInfo.AppName,
				_sensorsEnvironment.AppInfo.VirtualPath,
				observations);

			Logger.Debug(() =>
				$"Enqueuing ObservedLibraryUsageReport message for server: {payload.ServerPath}, app: {payload.AppPath}. Observations[{payload.Observations?.Sum(i=>i.Names.Count) ?? 0}]");

			_teamServerClient.EnqueueCommand(payload);

			// The time is only updated after an enqueue. Skipped runs keep the old time, so the
			// next run again asks for everything observed since the last actual report.
			_timeLastReportSent = DateTime.Now;

			return Task.CompletedTask;
		}

		public void Dispose()
		{
			// Detaching the handler stops config changes from calling UpdateState after disposal.
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
