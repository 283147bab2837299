/*
 * Background job that collects the tracker's activity for the current period (inventory, protect
 * data and log-enhancer counts) and queues it as one application-activity message. Calls add up
 * elapsed seconds until a threshold is reached. After that, a period with no requests keeps
 * building until a longer routes timeout, so idle periods are still reported eventually.
 */
using System;
using System.Net.Http;
using DalteNo.SensorsMessages;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Sensors;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Gets get the application activity report from the current application tracker
    /// </summary>
    public class SendApplicationActivityJob : SimpleSensorBackgroundJob
    {
        private readonly SensorsInitState _sensorsInitState;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly MessageQueue _messageQueue;
        /// <summary>
        /// Seconds accumulated since the last message was queued. It is compared against the two
        /// thresholds below.
        /// </summary>
        private int _onBackgroundThreadCount;
        private readonly int OnBackgroundThreadCountForJob;
        private readonly int OnBackgroundThreadCountForRoutesTimeout;

        private void Run(int delayInSeconds)
        {
            // For example, with a job threshold of 60 and calls every 30 seconds, the second call
            // is the first one that collects data.
            _onBackgroundThreadCount += delayInSeconds;

            if (_onBackgroundThreadCount < OnBackgroundThreadCountForJob)
            {
                return;
            }


            ProtectActivity protectData;
            InventoryActivity inventoryData;
            Dictionary<long, int> logEnhancers;

            try
            {
                inventoryData = _applicationActivityTracker.ActivityPeriod_GetInventory();
                protectData = _applicationActivityTracker.ActivityPeriod_GetProtect();
                // The entries are copied into a new dictionary, so the message holds a snapshot
                // taken before the reset below.
                logEnhancers = new Dictionary<long, int>(_applicationActivityTracker.ActivityPeriod_GetLogEnhancers());
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not get activity data.  Activity data will be reset.  Error: {e}");
                // The count is not zeroed here, so the next call tries to collect again straight
                // away.
                _applicationActivityTracker.ActivityPeriod_Reset();
                return;
            }

            // While there are no requests, the tracker keeps its data and time keeps adding up.
            // Once the routes timeout is reached, the period is sent anyway.
            if (inventoryData.RequestCount == 0 && _onBackgroundThreadCount < OnBackgroundThreadCountForRoutesTimeout)
            {
                // don't reset!
                // just count more time
                return;
            }

            // The reset comes only after the data has been read and the decision to send has been
            // made, so no period is dropped unsent.
            _applicationActivityTracker.ActivityPeriod_Reset();

            var appActivityRequestJson = new AppActivityRequestJson()
            {
                Protect = protectData,
                Inventory = inventoryData
            };

            SensorMessage sensorMessage = new SensorMessage(ProfilerMessageType.Sensors_ApplicationActivity, new ApplicationActivityDTO()
            {
                AppPath = _sensorsInitState.Application.PhysicalPath,
                ServerPath = _sensorsInitState.Application.ServerPath,
                ApplicationActivityRequestJson = JsonUtil.SerializeObject(appActivityRequestJson),
                LogEnhancers = logEnhancers
            });

            _messageQueue.EnqueueMessage(sensorMessage);

            // reset count
            _onBackgroundThreadCount = 0;
        }
    }
}
