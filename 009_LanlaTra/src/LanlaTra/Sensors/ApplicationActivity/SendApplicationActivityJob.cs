/*
 * Periodically queues an application activity message built from the tracker's inventory, protect
 * and log-enhancer data for the current period, tagged with the app and server paths from sensor
 * init state. Elapsed time is summed across calls, and nothing happens until the delay is reached.
 * After that, a message goes out only when requests were counted or the heartbeat time has passed,
 * which also resets the tracker's period and the elapsed total.
 */
using Telrario.Ruby.Sensors.SensorInit;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using System;
using System.Collections.Generic;
using LanlaTra.Sensors.Jobs;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendApplicationActivityJob : SimpleSensorBackgroundJob
    {
        private readonly SensorsInitState _jruby;
        private readonly IApplicationActivityTracker _tracker;
        private readonly MessageQueue _messageQueue;
        /// <summary>
        /// Sums the elapsed milliseconds passed to Job since the last send.
        /// </summary>
        private int _totalUs;
        private readonly int _delayMillis;
        private readonly int _heartbeatMillis;

        private void Job(int elapsedSinceJobStartInMillis)
        {
            _totalUs += elapsedSinceJobStartInMillis;
            if (_totalUs < _delayMillis)
            {
                return;
            }

            InventoryActivity inventoryActivity;
            ProtectActivity protectActivity;
            Dictionary<long, int> logEnhancers = null;

            try
            {
                inventoryActivity = _tracker.ActivityPeriod_GetInventory();
                protectActivity = _tracker.ActivityPeriod_GetProtect();
                // Log enhancer counts are copied into a new dictionary before the tracker's period
                // is reset.
                logEnhancers = new Dictionary<long, int>(_tracker.ActivityPeriod_GetLogEnhancers().GetDictionaryInterface());
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not get activity data.  Activity data will be reset.  Error: {e}");
                // _totalUs is not cleared here, so the next call is already past the delay and
                // tries again at once.
                _tracker.ActivityPeriod_Reset();
                return;
            }

            var shouldSendActivity = inventoryActivity.RequestCount > 0 || _totalUs >= _heartbeatMillis;
            if (!shouldSendActivity)
            {
                // Skipping keeps both the tracker's period and _totalUs, so a quiet period keeps
                // building until the heartbeat threshold is met.
                return;
            }

            // The period is reset only after all three reads have succeeded and a send is certain.
            _tracker.ActivityPeriod_Reset();

            // MESSAGE
            var dto = new ApplicationActivityDTO
            {
                AppPath = this._jruby.Application.PhysicalPath,
                ServerPath = this._jruby.Application.ServerPath,
                ApplicationActivityRequestJson = JsonUtil.SerializeObject(new AppActivityRequestJson
                {
                    Protect = protectActivity,
                    Inventory = inventoryActivity
                }),
                LogEnhancers = logEnhancers
            };
            var msg = new SensorMessage(ProfilerMessageType.Sensors_ApplicationActivity, dto);
            this._messageQueue.EnqueueMessage(msg);

            this._totalUs = 0;
        }
    }
}
