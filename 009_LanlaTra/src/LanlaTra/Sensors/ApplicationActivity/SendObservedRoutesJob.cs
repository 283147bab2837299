/*
 * Forwards routes observed by the activity tracker by draining its queue on each run and wrapping
 * every entry in its own observed-route sensor message.
 */
using DalteNo;
using DalteNo.SensorsMessages;
using LanlaTra.Client;
using System.Collections.Concurrent;
using LanlaTra.Sensors.Jobs;

namespace LanlaTra.Sensors.ApplicationActivity
{
    /// <summary>
    /// A background job that sends routes that were observed since the last run of the job
    /// </summary>
    public class SendObservedRoutesJob : SimpleSensorBackgroundJob
    {
        private readonly IApplicationActivityTracker _activityTracker;
        private readonly MessageQueue _messageQueue;

        public SendObservedRoutesJob(
            IApplicationActivityTracker applicationActivityTracker,
            MessageQueue messageQueue
            ) : base(SensorBackgroundJobType.SendObservedRoutes)
        {
            this._activityTracker = applicationActivityTracker;
            this._messageQueue = messageQueue;

            this.DelegateMethod = Job;
        }

        private void Job(int elapsedSinceJobStartInMillis)
        {
            // The elapsed time is ignored, so every call empties the queue. Entries added while
            // the loop runs may be sent in this pass or in the next one.
            while (_activityTracker.ObservedRoutes.TryDequeue(out var dto))
            {
                var msg = new SensorMessage(ProfilerMessageType.Sensors_ObservedRoute, dto);

                this._messageQueue.EnqueueMessage(msg);
            }
        }
    }
}
