/*
 * Runs as a background job that periodically sends the tray an app status update, but only when
 * running with the service and only when the update differs from the last one sent. It keeps the
 * last sent update between runs, and stops scheduling itself once the application status is no
 * longer ShouldBeAnalyzed, or at once if there is no service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Tray
{
    public class TrayAppUpdateJob : IBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TrayAppUpdateJob");
        private readonly bool _isRunningWithService;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
        private readonly ITrayMessageClient _messageClient;
        private TrayAppUpdate _lastUpdate;

        /// <summary>
        /// Ten seconds unless the configured interval below is longer.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);

        public string Name { get; } = "TrayAppUpdateJob";

        public TrayAppUpdateJob(
            IConfiguration config, 
            IRuntimeUtil runtimeUtil,
            ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory, 
            ITrayMessageClient messageClient,
            IApplicationActivityTracker applicationActivityTracker)
        {
            _isRunningWithService = runtimeUtil.IsRunningWithService();
            _trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
            _applicationActivityTracker = applicationActivityTracker;
            _messageClient = messageClient;
            // A value under ten seconds (the least a background job may run at; the internal
            // default is five) keeps the default interval.
            var interval = config.GetIntValue("agent.dotnet.secret.remote_status_interval_ms");
            // Interval is get-only, yet the constructor may still replace its initialized ten
            // seconds; a configured 30000 becomes thirty seconds.
            if (interval >= Interval.TotalMilliseconds)
            {
                Interval = TimeSpan.FromMilliseconds(interval);
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // Without the service nothing is sent and the job asks not to be run again.
            if (!_isRunningWithService)
            {
                jobContext.SuppressFurtherExecution();
                return Task.CompletedTask;
            }

            var requestCount = _applicationActivityTracker.StatisticsForRemoteStatuses.RequestCount;
            var update = _trayAppUpdateMessageFactory.Create(requestCount);

            // Unchanged updates are skipped, so the tray gets a message only when a compared field
            // moves.
            if (DoesUpdateHaveNewData(update))
            {
                _lastUpdate = update;
                _messageClient.SendAppUpdate(update);
            }

            // Checked after sending, so the status that ends analysis still reaches the tray once
            // before the job suppresses itself.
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
                // First run
                return true;
            }

            // Only name, status and request total are compared; a change to the paths or app pool
            // name alone does not trigger a send.
            return update.AppName != _lastUpdate.AppName
                   || update.AppStatus != _lastUpdate.AppStatus
                   || update.TotalRequests != _lastUpdate.TotalRequests;
        }
    }
}
