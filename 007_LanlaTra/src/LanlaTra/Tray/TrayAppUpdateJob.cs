/*
 * Background job that runs on an interval and sends the tray the application's status and request
 * count. Each run builds a message from the activity tracker's request count. It sends the message
 * only when the name, status or count differs from the last one sent. The job stops itself for
 * good when there is no service, or once the application is not marked to be analyzed.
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
        /// <summary>
        /// Default period. The constructor replaces it only with a positive configured value in
        /// milliseconds. For example, 2500 gives 2.5 seconds, while 0 or a negative value keeps 10
        /// seconds.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);

        public string Name { get; } = "TrayAppUpdateJob";

        private readonly bool _isRunningWithService;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
        private readonly ITrayMessageClient _messageClient;
        /// <summary>
        /// The last message actually sent. It stays null until the first send, so the first run
        /// always sends.
        /// </summary>
        private TrayAppUpdate _lastUpdate;

        private static readonly ILogger Logger = NLogManager.CreateLogger("TrayAppUpdateJob");

        public TrayAppUpdateJob(IConfiguration config, IRuntimeUtil runtimeUtil, ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory,
            ITrayMessageClient messageClient, IApplicationActivityTracker applicationActivityTracker)
        {
            _trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
            _isRunningWithService = runtimeUtil.IsRunningWithService();
            _messageClient = messageClient;
            _applicationActivityTracker = applicationActivityTracker;
            var intervalMS = config.GetIntValue("agent.dotnet.secret.remote_status_interval_ms");
            if (intervalMS > 0)
            {
                Interval = TimeSpan.FromMilliseconds(intervalMS);
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_isRunningWithService)
            {
                // Without a service there is nobody to receive updates, so the job never runs
                // again.
                jobContext.SuppressFurtherExecution();
                return Task.CompletedTask;
            }

            var requestCount = _applicationActivityTracker.StatisticsForRemoteStatuses.RequestCount;

            var update = _trayAppUpdateMessageFactory.Create(requestCount);
            // An unchanged run sends nothing, which keeps repeated identical messages off the
            // pipe.
            if (DoesUpdateHaveNewData(update))
            {
                _lastUpdate = update;
                _messageClient.SendAppUpdate(update);
            }

            // This check comes after the send, so a status change away from ShouldBeAnalyzed is
            // still delivered once before the job stops.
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

            // AppPath, ServerPath and AppPoolName are not compared, so a change to only those
            // fields sends nothing.
            return update.AppName != _lastUpdate.AppName
                || update.AppStatus != _lastUpdate.AppStatus
                // New request count - send update
                || update.TotalRequests != _lastUpdate.TotalRequests;
        }
    }
}
