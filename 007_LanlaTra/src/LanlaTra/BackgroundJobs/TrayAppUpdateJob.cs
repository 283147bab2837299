/*
 * Periodically reports the application's name, status and request count to a tray message client,
 * sending only when something has changed since the last message sent. The job runs every ten
 * seconds unless configuration gives a positive interval in milliseconds. It stops itself when the
 * process is not running with the service, or once the app's status is anything other than
 * ShouldBeAnalyzed.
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
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TrayAppUpdateJob));

        private readonly bool _isRunningWithService;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
        private readonly ITrayMessageClient _messageClient;
        /// <summary>
        /// Last message actually sent, used only for change detection; it stays null until the
        /// first send.
        /// </summary>
        private TrayAppUpdate _lastUpdate;

        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);
        public string Name { get; } = nameof(TrayAppUpdateJob);

        public TrayAppUpdateJob(
            IConfiguration config,
            IRuntimeUtil runtimeUtil,
            ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory,
            ITrayMessageClient messageClient,
            IApplicationActivityTracker applicationActivityTracker)
        {
            _isRunningWithService = runtimeUtil.IsRunningWithService();
            _applicationActivityTracker = applicationActivityTracker;
            _trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
            _messageClient = messageClient;

            var intervalMs = config.GetIntValue("agent.dotnet.secret.remote_status_interval_ms");
            // Zero or negative values keep the ten-second default; a value of 2500 gives 2.5
            // seconds.
            if (intervalMs > 0)
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs);
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_isRunningWithService)
            {
                jobContext.SuppressFurtherExecution();
                return Task.CompletedTask;
            }

            var requestCount = _applicationActivityTracker.StatisticsForRemoteStatuses.RequestCount;
            var update = _trayAppUpdateMessageFactory.Create(requestCount);
            if (DoesUpdateHaveNewData(update))
            {
                _lastUpdate = update;
                _messageClient.SendAppUpdate(update);
            }

            // Checked after sending, so a status change away from ShouldBeAnalyzed still reaches
            // the tray once before the job stops.
            if (update.AppStatus != ApplicationStatus.ShouldBeAnalyzed)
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

            // AppPath and ServerPath are not compared, so a change in either one alone triggers no
            // send.
            if (update.AppName != _lastUpdate.AppName ||
                update.AppStatus != _lastUpdate.AppStatus ||
                update.TotalRequests != _lastUpdate.TotalRequests)
            {
                return true;
            }
            return false;
        }

    }
}
