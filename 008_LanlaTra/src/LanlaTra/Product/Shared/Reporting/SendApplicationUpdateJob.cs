/*
 * Sends an application update listing tracked libraries to the team server, provided assess or
 * inventory is enabled. It does so whenever the assembly tracker has found an assembly newer than
 * the last update it sent. Process first waits out a 60-second window after _startTime, then
 * builds the library list from the tracker and stamps each library with the app's library tags.
 * After the request completes, it records the send time in the tracker so the same findings are
 * not sent again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.SCA;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
	public class SendApplicationUpdateJob : IBackgroundJob, IDisposable
	{
		private readonly IConfiguration _config;
		private readonly IAssemblyTracker _assemblyTracker;
		private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly ITeamServerCommunication _teamServerCommunication;
		private readonly string _agentLanguage;
		private readonly IClockWrap _clockWrap;
		private bool _enabled;
		/// <summary>
		/// Start of the 60-second startup delay that Process checks.
		/// </summary>
		private DateTimeOffset _startTime;

		public TimeSpan Interval { get; }

		public string Name => nameof(SendApplicationUpdateJob);

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if (e.ChangedContainsAny("assess.enable", "inventory.enable"))
			{
				UpdateState();
			}
		}

		private void UpdateState()
		{
			// Protect is not part of this check, so protect alone never triggers an app update.
			_enabled = _config.GetBoolValue("assess.enable") || _config.GetBoolValue("inventory.enable");
		}

		public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (!_enabled)
			{
				return;
			}

			/*
			 * Judgements on startup
			 */
			if (_clockWrap.Now() - _startTime < TimeSpan.FromSeconds(60))
			{
				// For example, 45 seconds after _startTime the run is skipped; from 60 seconds on
				// it goes ahead.
				Logger.Debug("Delaying app update sent on startup.");
				return;
			}

			/*
			 * Have we sent an update all after the last DD?
			 */
			var lastRouteTime = _assemblyTracker.LastFoundAssemblyTime;
			// Equal times also skip, so an update goes out only after an assembly found strictly
			// later than the last recorded send.
			if (lastRouteTime <= _assemblyTracker.TimeLastAppUpdateSent)
			{
				return;
			}

			Logger.Debug(() => "AppUpdate - a new assembly was found");

			var serverInfo = _sensorsEnvironment.ServerInfo;
			var appInfo = _sensorsEnvironment.AppInfo;

			var lastUpdateTime = GetLastUpdateTime();
			var sendAppUpdateTime = _clockWrap.Now();
			// Taken before the request is built; this time, not the time the send completes, is
			// what gets marked as sent.
			var timestamp = sendAppUpdateTime.DateTime;

			var libraryUpdates = GetAppUpdateDTM(lastUpdateTime);

			var request = new AppUpdateRequest(
				serverInfo,
				appInfo,
				libraryUpdates,
				_agentLanguage);

			if (libraryUpdates.Libraries != null)
			{
				// A null or empty tag string leaves each library's tags as they were.
				if (!string.IsNullOrEmpty(appInfo.LibraryTags))
				{
					foreach (var library in libraryUpdates.Libraries)
					{
						library.Tags = appInfo.LibraryTags;
					}
				}
			}

			Logger.Debug(() => $"Sending AppUpdate message for server: {serverInfo.ServerPath}, app: {appInfo.PhysicalPath}. Libraries[{libraryUpdates.Libraries?.Count ?? 0}]");
			// Nothing catches here: a failed send propagates out of Process and skips
			// MarkAppUpdateSent, so a later run tries again.
			await _teamServerCommunication.SendRequest(request);

			_assemblyTracker.MarkAppUpdateSent(timestamp);
		}

		private ApplicationUpdateDTM GetAppUpdateDTM(DateTime lastUpdateTime)
		{
			var updateDTM = new ApplicationUpdateDTM();

			List<LibraryDTM> libraryUpdates = _assemblyTracker.GetAppUpdateRecords();
			updateDTM.Libraries = libraryUpdates;

			// The timestamp is the later of the last discovered route time and the last found
			// assembly time, converted to epoch time.
			updateDTM.Timestamp = DateTimeUtil.ConvertToEpochTime(lastUpdateTime);

			return updateDTM;
		}

		private DateTime GetLastUpdateTime()
		{
			// Returns whichever time is later; on a tie the assembly time is returned, which is
			// the same value.
			return _discoveredRouteRepository.LastDiscoveredRouteTime > _assemblyTracker.LastFoundAssemblyTime
				? _discoveredRouteRepository.LastDiscoveredRouteTime
				: _assemblyTracker.LastFoundAssemblyTime;
		}

		public void Dispose()
		{
			// Stops config changes from calling UpdateState on a disposed job.
			_config.ConfigChanged -= OnConfigChanged;
		}

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendApplicationUpdateJob));
	}
}
