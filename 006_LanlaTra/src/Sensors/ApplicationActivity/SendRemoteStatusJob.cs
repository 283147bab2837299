/*
 * A background job that, after 5 s of accumulated elapsed time (or a configured positive
 * interval), enqueues a remote status message carrying the tracker's total request count, but only
 * when that count has grown since the last message.
 */
using System;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.Sensors;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendRemoteStatusJob : SensorBackgroundJob
    {
        private readonly SensorsInitState _sensorsInitState;
        private int _elapsedSinceLastmessage;
        private int _activityTimeoutMs;
        /// <summary>
        /// The count from the last message sent. It starts at 0, so the first message needs at
        /// least one request.
        /// </summary>
        private int _lastTotalRequestCount;

        public SendRemoteStatusJob(IConfig config, SensorsInitState sensorsInitState) : base(SensorBackgroundJobType.SendRemoteStatus)
        {
            _activityTimeoutMs = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;
            _sensorsInitState = sensorsInitState;
            var pollingInterval = config.GetIntValue("agent.dotnet.secret.remote_status_interval_ms");
            if (pollingInterval > 0)
            {
                _activityTimeoutMs = pollingInterval;
            }
            DelegateMethod = SendRemoteStatus;
        }

        private void SendRemoteStatus(int elapsedMs)
        {
            _elapsedSinceLastmessage += elapsedMs;
            if (_elapsedSinceLastmessage > _activityTimeoutMs)
            {
                var currentRequestCount = ApplicationActivityTracker.Instance.StatisticsForRemoteStatuses.RequestCount;
                // For example, with counts of 10 and then 10, the second check sends nothing. A
                // later count of 15 sends the total 15, not the difference of 5.
                if (currentRequestCount > _lastTotalRequestCount)
                {
                    DalteNo.Utilities.Logging.Log(LoggingLevel.VERBOSE, () => $"Sending RemoteStatus message with {currentRequestCount} requests");
                    var message = new SensorMessage(ProfilerMessageType.SendRemoteStatus, new RemoteStatusDTO
                    {
                        AppPath = _sensorsInitState.Application.PhysicalPath,
                        ServerPath = _sensorsInitState.Application.ServerPath,
                        TotalRequests = currentRequestCount
                    });

                    MessageQueue.EnqueueMessage(message);
                    _lastTotalRequestCount = currentRequestCount;
                }

                // The timer restarts every interval whether or not a message was sent.
                _elapsedSinceLastmessage = 0;
            }
        }

    }
}
