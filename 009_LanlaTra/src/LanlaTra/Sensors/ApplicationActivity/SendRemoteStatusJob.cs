/*
 * Once the summed elapsed time exceeds the delay, queues a remote status message carrying the
 * tracker's request count, but only when that count has grown since the last message was sent.
 */
using Telrario.Ruby.Sensors.SensorInit;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.Sensors.Jobs;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendRemoteStatusJob : SimpleSensorBackgroundJob
    {
        private readonly SensorsInitState _jruby;
        private readonly IApplicationActivityTracker _tracker;
        private readonly MessageQueue _messageQueue;
        private int _totalUs = 0;
        private int _delayMillis;
        private int _lastRequestCount = 0;

        private void Job(int elapsedSinceJobStartInMillis)
        {
            this._totalUs += elapsedSinceJobStartInMillis;

            if (this._totalUs > _delayMillis)
            {
                var requestCount = _tracker.StatisticsForRemoteStatuses.RequestCount;
                // The total request count is sent, not the difference. For example, with 40 last
                // sent and 55 now, the message carries 55, and 55 becomes the new baseline. A
                // count that is equal or lower sends nothing.
                if (requestCount > _lastRequestCount) // If no new requests, no updated data was received
                {
                    Logging.LogVerbose(() => $"Sending RemoteStatus message with {requestCount} requests");
                    var msg = new SensorMessage(ProfilerMessageType.Sensors_RemoteStatusMessage, new RemoteStatusDTO
                    {
                        AppPath = this._jruby.Application.PhysicalPath,
                        ServerPath = this._jruby.Application.ServerPath,
                        TotalRequests = requestCount
                    });
                    this._messageQueue.EnqueueMessage(msg);

                    _lastRequestCount = requestCount;
                }

                // The wait restarts whether or not a message went out.
                this._totalUs = 0;
            }
        }
    }
}
