/*
 * A background job that periodically reads inventory, protect and log-enhancer activity from the
 * ApplicationActivityTracker singleton and enqueues it as one application activity message.
 * Elapsed milliseconds build up until the polling interval is reached. The period data is then
 * read, the tracker's period is reset and the message is queued. Periods with no requests are held
 * back until five minutes have passed.
 */
using System;
using System.Collections.Generic;
using LanlaTra;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.Sensors;
using DalteNo.CommonConfig;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendApplicationActivityJob : SensorBackgroundJob
    {
        private readonly SensorsInitState _sensorsInitState;
        private int _elapsedSinceLastActivityMessage;
        private readonly int _activityTimeoutMs;
        private readonly int _activityStaleTimeoutMs;
        
        public SendApplicationActivityJob(IConfig config, SensorsInitState sensorsInitState) : base(SensorBackgroundJobType.SendApplicationActivity)
        {
            // Defaults to 30000 ms. A positive configured value replaces it below, while zero or a
            // negative value keeps the default.
            _activityTimeoutMs = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
            // 300000 ms. After this long, a message is sent even when there were no requests.
            _activityStaleTimeoutMs = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
            _sensorsInitState = sensorsInitState;
            var pollingInterval = config.GetIntValue("agent.polling.app_activity_ms");
            if (pollingInterval > 0)
            {
                _activityTimeoutMs = pollingInterval;
            }
            DelegateMethod = SendApplicationActivity;
        }

        private void SendApplicationActivity(int elapsedMs)
        {
            _elapsedSinceLastActivityMessage += elapsedMs;
            if (_elapsedSinceLastActivityMessage < _activityTimeoutMs)
            {
                return;
            }

            ProtectActivity protectActivity;
            InventoryActivity inventoryActivity;
            Dictionary<long,int> logEnhancers;

            try
            {
                inventoryActivity = ApplicationActivityTracker.Instance.ActivityPeriod_GetInventory();
                protectActivity = ApplicationActivityTracker.Instance.ActivityPeriod_GetProtect();
                // A new Dictionary is built from the entries, so the message does not share the
                // tracker's dictionary, which is reset below.
                logEnhancers = new Dictionary<long, int>(ApplicationActivityTracker.Instance.ActivityPeriod_GetLogEnhancers().GetDictionaryInterface());
            }
            catch (Exception e)
            {
                // On a read failure the period's data is discarded. The timer is not reset, so the
                // next tick tries again.
                Logging.LogWarning($"Could not get activity data.  Activity data will be reset.  Error: {e}");
                ApplicationActivityTracker.Instance.ActivityPeriod_Reset();
                return;
            }

            // The timer is not reset on this path, so every tick after 30000 ms re-reads the
            // tracker. With 1000 ms ticks and no requests, the message finally goes out when the
            // counter reaches 300000.
            if (inventoryActivity.RequestCount == 0 && _elapsedSinceLastActivityMessage < _activityStaleTimeoutMs)
            {
                // Don't send any data if nothing has happened since the last time sending activity.
                return;
            }

            // The period is reset after the reads succeed and before the message is built, so the
            // next period starts empty.
            ApplicationActivityTracker.Instance.ActivityPeriod_Reset();

            var appActivityRequestJson = new AppActivityRequestJson
            {
                Protect = protectActivity,
                Inventory = inventoryActivity
            };
            
            var toServerMessage = new SensorMessage(ProfilerMessageType.SendApplicationActivity, new ApplicationActivityDTO
            {
                AppPath = _sensorsInitState.Application.PhysicalPath,
                ServerPath = _sensorsInitState.Application.ServerPath,
                ApplicationActivityRequestJson = JsonUtil.SerializeObject(appActivityRequestJson),
                LogEnhancers = logEnhancers
            });

            MessageQueue.EnqueueMessage(toServerMessage);
            // The timer restarts only after a message is queued.
            _elapsedSinceLastActivityMessage = 0;
        }
    }
}
