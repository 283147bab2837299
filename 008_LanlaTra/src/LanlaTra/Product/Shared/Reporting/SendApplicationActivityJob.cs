/*
 * Periodically reports the application's accumulated inventory and protect activity to the team
 * server, but only while assess, protect or inventory is enabled. The constructor reads the
 * polling interval and the enabled state from configuration. It also subscribes to config changes
 * so the flag follows later edits. Each Process run takes a snapshot of both activity sets from
 * the tracker and resets the tracker before sending. It then sends the data with server and app
 * info, and an AppArchived response queues archiving on the thread pool.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Processing;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Wrappers;
using LanlaTra.Model;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
	public class SendApplicationActivityJob : IBackgroundJob, IDisposable
	{
		private readonly IConfiguration _config;
		private readonly IApplicationActivityTracker _applicationActivityTracker;
		private readonly ITeamServerCommunication _teamServerCommunication;
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly ITeamServerValueSource _tsValueSource;
		private readonly IAppArchivedHandler _appArchivedHandler;
		private readonly IThreadPoolWrap _threadPool;
		/// <summary>
		/// Recomputed by UpdateState from the three enable flags; Process does nothing while it is
		/// false.
		/// </summary>
		private bool _enabled;

		public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

		public string Name { get; } = "SendApplicationActivityJob";

		public SendApplicationActivityJob(
			IConfiguration config, 
			IApplicationActivityTracker applicationActivityTracker,
			ITeamServerCommunication teamServerCommunication,
			ISensorsEnvironment sensorsEnvironment,
			ITeamServerValueSource tsValueSource,
			IAppArchivedHandler appArchivedHandler,
			IThreadPoolWrap threadPool)
		{
			_config = config;
			_applicationActivityTracker = applicationActivityTracker;
			_teamServerCommunication = teamServerCommunication;
			_sensorsEnvironment = sensorsEnvironment;
			_tsValueSource = tsValueSource;
			_appArchivedHandler = appArchivedHandler;
			_threadPool = threadPool;

			// A positive millisecond value replaces the 30-second default, e.g. 5000 gives a
			// 5-second interval; zero or a negative value keeps 30 seconds.
			var intvMs = _config.GetIntValue("agent.polling.app_activity_ms");
			if (intvMs > 0)
			{
				Interval = TimeSpan.FromMilliseconds(intvMs);
			}

			// Set initial state
			UpdateState();
			_config.ConfigChanged += OnConfigChanged;
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// Only the three flags that feed _enabled trigger a recompute; other config changes
			// are ignored.
			if (e.ChangedContainsAny("assess.enable", "protect.enable", "inventory.enable"))
			{
				UpdateState();
			}
		}

		private void UpdateState()
		{
			_enabled = _config.GetBoolValue("assess.enable") || _config.GetBoolValue("protect.enable") ||
				_config.GetBoolValue("inventory.enable"); 
		}

		[SuppressMessage("ReSharper", "ImplicitlyCapturedClosure")]
		public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (!_enabled)
			{
				return;
			}

			ProtectActivity protectActivity;
			InventoryActivity inventoryActivity;

			try
			{
				// Both sets are read before any reset, so a failure reading either one goes to the
				// reset in the catch rather than to a partial send.
				inventoryActivity = _applicationActivityTracker.ActivityPeriod_GetInventory();
				protectActivity = _applicationActivityTracker.ActivityPeriod_GetProtect();
			} catch (Exception e)
			{
				var message = "Could not get activity data.  Activity data will be reset.";
				Logger.Warn(e, message);
				//This attempt to get activity resulted in an exception.
				//If it's retried it could continue to collect activity without the ever being sent.
				//So for safety, reset the activity.
				_applicationActivityTracker.ActivityPeriod_Reset();
				return;
			}

			// With nothing recorded, the tracker is left untouched and no request is sent, so the
			// current period keeps accumulating.
			if (!HasAnyActivity(inventoryActivity) && !HasAnyActivity(protectActivity))
			{
				return;
			}

			// The reset comes before sending, so if the send fails the captured activity is
			// dropped rather than sent again, as the outer warning says.
			_applicationActivityTracker.ActivityPeriod_Reset();

			try
			{
				var appActivityJson = new AppActivityRequestJson { Protect = protectActivity, Inventory = inventoryActivity };

				try
				{
					var request = new AppActivityRequest(
						_sensorsEnvironment.ServerInfo,
						_sensorsEnvironment.AppInfo,
						appActivityJson,
						_tsValueSource);

					// The message is passed as a lambda, so serializing the activity for the log
					// is left to the logger instead of being done on every run.
					Logger.Trace(() => "Sending activity data: "
						+ JsonUtil.SerializeObjectSafelyForLogging(appActivityJson, null));

					var resp = await _teamServerCommunication.SendRequest(request, cancellationToken);

					// A null response is ignored; archiving runs as a thread-pool work item, so
					// Process does not wait for it.
					if (resp != null && resp.Status == ResponseStatus.AppArchived)
					{
						_threadPool.QueueUserWorkItem(() => _appArchivedHandler.ArchiveApplication());
					}
				}
				catch (Exception e)
				{
					// Send failures are logged with the server and app paths and are not rethrown,
					// so the job just runs again next interval with newly gathered activity.
					Logger.Error(e, "Error sending AppActivity (for ProtectActivity) to Telrario");
					Logger.Error("Server:" + _sensorsEnvironment.ServerInfo.ServerPath + " and app:" + _sensorsEnvironment.AppInfo.PhysicalPath + ".");
				}
			}
			catch (Exception e)
			{
				// Reached only for exceptions outside the inner try, such as building the request
				// body or the inner catch's own logging.
				var message = "Could not send activity data.  Activity for this interval will be discarded.";
				Logger.Warn(e, message);
			}
		}

		private static bool HasAnyActivity(InventoryActivity inventoryActivity)
		{
			// Null collections count as empty; any non-empty collection or a positive request
			// count counts as activity.
			return inventoryActivity != null
				&& ((inventoryActivity.Browsers?.Count ?? 0) > 0
				|| inventoryActivity.RequestCount > 0
				|| (inventoryActivity.Technologies?.Count ?? 0) > 0
				|| (inventoryActivity.ArchitectureComponents?.Count ?? 0) > 0
				|| (inventoryActivity.Urls?.Count ?? 0) > 0);
		}

		private bool HasAnyActivity(ProtectActivity protectActivity)
		{
			// Only attackers count as protect activity, so other protect data alone does not cause
			// a send.
			return protectActivity != null
				&& ((protectActivity.Attackers?.Count ?? 0) > 0);
		}

		public void Dispose()
		{
			// Unsubscribing stops config changes from calling back into a disposed job.
			_config.ConfigChanged -= OnConfigChanged;
		}

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendApplicationActivityJob));
	}
}
