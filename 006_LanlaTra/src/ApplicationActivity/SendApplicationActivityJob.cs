/*
 * A background job that adds up elapsed time on each tick. Once the polling interval has passed,
 * it snapshots inventory, protect and log-enhancer data from the tracker, resets the tracker and
 * enqueues one serialized activity message. Periods with zero requests are skipped until the stale
 * timeout passes. The elapsed counter returns to zero only after a message is enqueued, so skipped
 * ticks keep counting toward the stale limit.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Sensors;

namespace LanlaTra.ApplicationActivity
{
    public class SendApplicationActivityJob : SimpleSensorBackgroundJob
    {
        private readonly SensorsInitState _sensorsInitState;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly MessageQueue _messageQueue;

        private int _elapsedSinceLastActivityMessage;
        /// <summary>
        /// The default is 30000 ms, and configuration replaces it only with a positive value.
        /// </summary>
        private readonly int _activityTimeoutMs = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
        /// <summary>
        /// This is 300000 ms, after which a message goes out even with no requests.
        /// </summary>
        private readonly int _activityStaleTimeoutMs = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="config"></param>
        /// <param name="sensorsInitState"></param>
        /// <param name="applicationActivityTracker"></param>
        /// <param name="messageQueue"></param>
        public SendApplicationActivityJob(
            IConfiguration config,
            SensorsInitState sensorsInitState,
            IApplicationActivityTracker applicationActivityTracker,
            MessageQueue messageQueue) : base(SensorBackgroundJobType.SendApplicationActivity)
        {
            _sensorsInitState = sensorsInitState;
            _applicationActivityTracker = applicationActivityTracker;
            _messageQueue = messageQueue;

            // A zero or negative setting keeps the 30-second default.
            var msTimeout = config.GetIntValue("agent.polling.app_activity_ms");
            if (msTimeout > 0)
            {
                _activityTimeoutMs = msTimeout;
            }

            DelegateMethod = SendApplicationActivity;
        }

        /// <summary>
        /// Sends application activity
        /// </summary>
        private void SendApplicationActivity(int elapsedMs)
        {
            // For example, with a 30000 ms interval and 10000 ms ticks, the first two calls return
            // here and the third continues.
            _elapsedSinceLastActivityMessage += elapsedMs;
            if (_elapsedSinceLastActivityMessage < _activityTimeoutMs)
            {
                return;
            }

            ProtectActivity protectActivity;
            InventoryActivity inventoryActivity;
            System.Collections.Generic.Dictionary<long, int> logEnhancers;
            try
            {
                inventoryActivity = _applicationActivityTracker.ActivityPeriod_GetInventory();
                protectActivity = _applicationActivityTracker.ActivityPeriod_GetProtect();
                // The tracker returns its live dictionary, which ActivityPeriod_Reset clears, so a
                // copy is taken first.
                logEnhancers = new System.Collections.Generic.Dictionary<long, int>(_applicationActivityTracker.ActivityPeriod_GetLogEnhancers());
            }
            catch (Exception e)
            {
                Logging.LogWarning(string.Format("Could not get activity data.  Activity data will be reset.  Error: {0}", e));
                // On failure the period's data is discarded, but the elapsed counter is kept, so
                // the next tick tries again at once.
                _applicationActivityTracker.ActivityPeriod_Reset();
                return;
            }

            // For example, at 30000 ms with no requests this returns without resetting the
            // tracker, so URLs and other data carry into the next attempt. At 300000 ms or more
            // the message is sent even with a zero count.
            if (inventoryActivity.RequestCount == 0 && _elapsedSinceLastActivityMessage < _activityStaleTimeoutMs)
            {
                // Unless there is traffic, don't send this message
                // Always send the message after the last activity message is past the stale time
                return;
            }

            // The reset comes after the snapshots, so the next period starts empty while this
            // message keeps the collected data.
            _applicationActivityTracker.ActivityPeriod_Reset();

            var request = new AppActivityRequestJson
            {
                Protect = protectActivity,
                Inventory = inventoryActivity
            };

            var msg = new SensorMessage(
                ProfilerMessageType.AppActivityMessageId,
                new ApplicationActivityDTO
                {
                    AppPath = _sensorsInitState.Application.PhysicalPath,
                    ServerPath = _sensorsInitState.Application.ServerPath,
                    ApplicationActivityRequestJson = JsonUtil.SerializeObject(request),
                    LogEnhancers = logEnhancers
                }
            );
            
            _messageQueue.EnqueueMessage(msg);

            // The counter is zeroed only here, after a successful enqueue.
            _elapsedSinceLastActivityMessage = 0;
        }
    }
}
