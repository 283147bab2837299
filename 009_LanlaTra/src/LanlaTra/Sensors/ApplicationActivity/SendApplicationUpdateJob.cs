/*
 * Decides, at most once per 30 seconds of summed elapsed time, whether to queue an application
 * update message, and builds its payload. An update goes out when an assembly was found after the
 * last update was sent, or when more than 30 minutes have passed since that update. Both
 * conditions require that some assembly has been found. The payload combines unreported routes,
 * library records, their summed lines of code and a timestamp, and marking the update sent moves
 * the baseline that both conditions compare against.
 */
using Telrario.Ruby.Sensors.SensorInit;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.RouteCoverage;
using System;
using LanlaTra.Sensors.Jobs;

namespace LanlaTra.Sensors.ApplicationActivity
{
    /// <summary>
    /// A background job that sends an application update every 30 minutes or when new code is found in 
    /// a currently loaded jit assembly.  This includes information on all the libraries and view pages found in all of them.
    /// </summary>
    public class SendApplicationUpdateJob : SimpleSensorBackgroundJob
    {
        private int _totalUs;
        /// <summary>
        /// This is 30000 ms, so calls that each report 10000 ms reach it on the third call.
        /// </summary>
        private readonly int _delayMillis = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
        private readonly TimeSpan _maxInterval = TimeSpan.FromMinutes(30);

        private readonly IApplicationActivityTracker _tracker;
        private readonly RouteDiscoveryManager _routeManager;
        private readonly SensorsInitState _jruby;
        private readonly IConfig _config;
        private readonly MessageQueue _messageQueue;

        public SendApplicationUpdateJob(IApplicationActivityTracker activityTracker,
            RouteDiscoveryManager routeDiscoveryManager,
            SensorsInitState sensorsInitState,
            IConfig config,
            MessageQueue messageQueue) : base(SensorBackgroundJobType.SendApplicationUpdate)
        {
            _tracker = activityTracker;
            _routeManager = routeDiscoveryManager;
            _jruby = sensorsInitState;
            _config = config;
            _messageQueue = messageQueue;
            this.DelegateMethod = Job;
        }

        private void Job(int elapsedSinceJobStartInMillis)
        {
            _totalUs += elapsedSinceJobStartInMillis;

            if (_totalUs < _delayMillis)
            {
                return;
            }

            var lastAppUpdateSent = _tracker.Assemblies.TimeLastAppUpdateSent;
            var timeSinceLastUpdate = (DateTime.Now - lastAppUpdateSent);

            var lastNewUsage = _tracker.Assemblies.LastFoundAssemblyTime;


            // DateTime.MinValue means no assembly has been found yet, so neither condition can
            // fire before the first discovery. For example, an update sent 31 minutes ago with no
            // newer assembly gives foundNewUsage false but reachedMaxInterval true.
            var foundNewUsage = lastNewUsage > DateTime.MinValue && lastNewUsage > lastAppUpdateSent;
            var reachedMaxInterval = lastNewUsage > DateTime.MinValue && timeSinceLastUpdate > _maxInterval;

            var shouldSendAppUpdate = foundNewUsage || reachedMaxInterval;

            if (!shouldSendAppUpdate)
            {
                // The counter is cleared even when nothing is sent, so the next check waits
                // another full 30 seconds.
                this._totalUs = 0;
                return;
            }

            Logging.LogDebug(() => $"AppUpdate - newAssembly: {foundNewUsage}, maxInterval: {reachedMaxInterval}");
            var dto = new ApplicationUpdateDTO
            {
                AppPath = this._jruby.Application.PhysicalPath,
                ServerPath = this._jruby.Application.ServerPath,
                AppUpdate = this.BuildAppUpdate()
            };
            var msg = new SensorMessage(ProfilerMessageType.Sensors_ApplicationUpdate, dto);
            Logging.LogDebug(() => $"Enqueuing AppUpdate message for server: {dto.ServerPath}, app: {dto.AppPath}. Libraries[{dto.AppUpdate?.Libraries?.Count ?? 0}]");
            this._messageQueue.EnqueueMessage(msg);

            // Recording the send time after enqueuing keeps foundNewUsage false until a later
            // assembly is found, and it restarts the 30-minute interval.
            this._tracker.Assemblies.MarkAppUpdateSent();

            this._totalUs = 0;
        }

        private ApplicationUpdateDTM BuildAppUpdate()
        {
            var appUpdate = new ApplicationUpdateDTM();

            // Check if route coverage is enabled
            var coverageEnabled = RouteCoverageUtils.IsEnabled(this._config);

            if (coverageEnabled)
            {
                var newRoutes = _routeManager.GetUnreportedRoutes();
                // Routes are attached only when coverage is enabled and the route manager returns
                // a list.
                if (newRoutes != null)
                {
                    appUpdate.Routes = newRoutes;
                }
            }

            appUpdate.Libraries = this._tracker.Assemblies.GetAppUpdateRecords();

            // The timestamp is the later of the last discovered route time and the last found
            // assembly time, converted to epoch time.
            var metaUpdatedTime = _routeManager.LastDiscoveredRouteTime > _tracker.Assemblies.LastFoundAssemblyTime ?
                _routeManager.LastDiscoveredRouteTime : _tracker.Assemblies.LastFoundAssemblyTime;
            appUpdate.Timestamp = DateTimeUtil.ConvertToEpochTime(metaUpdatedTime);

            ulong linesTotal = 0;
            // Coverage is the total lines of code over all libraries in the update, so libraries
            // of 100 and 250 lines give 350.
            foreach (var lib in appUpdate.Libraries)
            {
                linesTotal += lib.TotalLinesOfCode;
            }

            appUpdate.Coverage = linesTotal;

            // View statistics are always sent as zero.
            appUpdate.Views = new ViewDTM
            {
                Accessible = 0,
                Count = 0,
                LineCount = 0
            };


            return appUpdate;
        }
    }
}
