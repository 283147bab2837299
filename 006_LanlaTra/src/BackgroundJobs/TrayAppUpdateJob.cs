/*
 * Reports the application's name, path, status and total request count to the tray app. It sends
 * only when the data differs from the last report, and it stops itself once the app is no longer
 * being analyzed or no service is present. Each run builds a fresh update through the message
 * factory, compares it with the last update sent, sends it if it changed, and then checks the
 * status. A nonzero secret config value can replace the default 10-second interval.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.ApplicationActivity;
using LanlaTra.Client;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.BackgroundJobs
{
	/// <summary>
	/// This background job sends update notifications about our application to the tray app.  This includes the total request count.
	/// </summary>
	public class TrayAppUpdateJob : IBackgroundJob
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("TrayAppUpdateJob");

		private readonly bool _isRunningWithService;
		private readonly IApplicationActivityTracker _applicationActivityTracker;
		private readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
		private readonly ITrayMessageClient _messageClient;

		public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);
		public string Name { get; } = "TrayAppUpdateJob";

		/// <summary>
		/// The last update actually sent; it stays null until the first send, so the first run
		/// always reports.
		/// </summary>
		private TrayAppUpdate _lastUpdate;

		public TrayAppUpdateJob(
			IConfiguration config,
			IRuntimeUtil runtimeUtil,
			ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory,
			ITrayMessageClient messageClient,
			IApplicationActivityTracker applicationActivityTracker)
		{
			_trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
			_messageClient = messageClient;
			_applicationActivityTracker = applicationActivityTracker;
			_isRunningWithService = runtimeUtil.IsRunningWithService();

			var interval = config.GetIntValue("agent.dotnet.secret.remote_status_interval_ms");
			// Only positive values override the default. For example, 2000 gives a 2-second
			// interval, while 0 or a negative value keeps 10 seconds.
			if (interval > 0)
			{
				Interval = TimeSpan.FromMilliseconds(interval);
			}
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (!_isRunningWithService)
			{
				// Don't report to tray if running without service, since we can't.
				jobContext.SuppressFurtherExecution();
				return Task.CompletedTask;
			}

			var requestCount = _applicationActivityTracker.StatisticsForRemoteStatuses.RequestCount;
			var update = _trayAppUpdateMessageFactory.Create(requestCount);

			if (DoesUpdateHaveNewData(update))
			{
				// The update is recorded only when sent, so later runs compare against what the
				// tray app last received.
				_lastUpdate = update;
				_messageClient.SendAppUpdate(update);
			}

			// If the app is no longer being analyzed we can stop future reports.
			if (update.AppStatus != ApplicationStatus.Analyzed)
			{
				// The update is sent before this check, so a final change of status still reaches
				// the tray app once before reporting stops.
				Logger.Info("Application is not being analyzed and further reports to update tray will be suppressed.");
				jobContext.SuppressFurtherExecution();
			}

			return Task.CompletedTask;
		}

		private bool DoesUpdateHaveNewData(TrayAppUpdate update)
		{
			if (_lastUpdate == null)
			{
				return true;
			}

			// AppPath and ServerPath are not compared, so a change in only those fields is not
			// sent. For example, a request count that moves from 10 to 11 triggers a send, while
			// an identical snapshot does not.
			return
				update.AppName != _lastUpdate.AppName ||
				update.AppStatus != _lastUpdate.AppStatus ||
				update.TotalRequests != _lastUpdate.TotalRequests;
		}
	}
}
