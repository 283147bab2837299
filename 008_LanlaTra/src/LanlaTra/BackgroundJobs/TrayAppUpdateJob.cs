/*
 * Background job that reports the application's name, status and request count to the tray app
 * through a message client, sending only when something changed since the last update it sent. It
 * runs every 10 seconds unless a positive interval in milliseconds is configured. It stops itself
 * for good when the agent is not running with the service, or once the application status is
 * anything other than ShouldBeAnalyzed.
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
	public class TrayAppUpdateJob : IBackgroundJob
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("TrayAppUpdateJob");

		private readonly bool _isRunningWithService;
		private readonly IApplicationActivityTracker _applicationActivityTracker;
		private readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
		private readonly ITrayMessageClient _messageClient;
		/// <summary>
		/// Last update actually sent, or null until the first send, which makes the first update
		/// always count as new.
		/// </summary>
		private TrayAppUpdate _lastUpdate;

		public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10.0);

		public string Name { get; } = "TrayAppUpdateJob";

		public TrayAppUpdateJob(IConfiguration config, IRuntimeUtil runtimeUtil, ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory, ITrayMessageClient messageClient, IApplicationActivityTracker applicationActivityTracker)
		{
			_trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
			_messageClient = messageClient;
			_applicationActivityTracker = applicationActivityTracker;
			_isRunningWithService = runtimeUtil.IsRunningWithService();
			int intValue = config.GetIntValue("agent.dotnet.secret.remote_status_interval_ms");
			// Zero or negative keeps the 10 second default, while a value such as 2500 gives a 2.5
			// second interval.
			if (intValue > 0)
			{
				Interval = TimeSpan.FromMilliseconds(intValue);
			}
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (!_isRunningWithService)
			{
				jobContext.SuppressFurtherExecution();
				return Task.CompletedTask;
			}
			int requestCount = _applicationActivityTracker.StatisticsForRemoteStatuses.RequestCount;
			TrayAppUpdate trayAppUpdate = _trayAppUpdateMessageFactory.Create(requestCount);
			if (DoesUpdateHaveNewData(trayAppUpdate))
			{
				_lastUpdate = trayAppUpdate;
				_messageClient.SendAppUpdate(trayAppUpdate);
			}
			// Checked after sending, so a status change away from ShouldBeAnalyzed still reaches
			// the message client once before the job stops.
			if (trayAppUpdate.AppStatus != ApplicationStatus.ShouldBeAnalyzed)
			{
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
			if (update.AppName != _lastUpdate.AppName || update.AppStatus != _lastUpdate.AppStatus)
			{
				return true;
			}
			return update.TotalRequests != _lastUpdate.TotalRequests;
		}
	}
}
