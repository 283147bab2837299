/*
 * Background job that drains the tracker's shared concurrent queue of observed routes. It queues
 * one observed-route message for each item.
 */
using DalteNo.SensorsMessages;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using System.Collections.Concurrent;
using System.Net.Http;

namespace LanlaTra.ApplicationActivity
{
    public class SendObservedRoutesJob : SimpleSensorBackgroundJob
    {
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly MessageQueue _messageQueue;

        public SendObservedRoutesJob(IApplicationActivityTracker applicationActivityTracker, MessageQueue messageQueue) : base(BackgroundJobs.SensorBackgroundJobType.SendObservedRoutes)
        {
            _applicationActivityTracker = applicationActivityTracker;
            _messageQueue = messageQueue;
            DelegateMethod = Run;
        }

        private void Run(int delayInSeconds)
        {
            ConcurrentQueue<ObservedRouteDTO> observedRoutes = _applicationActivityTracker.ObservedRoutes;

            // TryDequeue stops once the queue is empty. Items added by other threads during the
            // drain may go out in this run or the next. Each route is sent as its own message
            // rather than as a batch.
            while (observedRoutes.TryDequeue(out ObservedRouteDTO dto))
            {
                Common.SensorsMessages.SensorMessage sensorMessage = new Common.SensorsMessages.SensorMessage(ProfilerMessageType.Sensors_ObservedRoute, dto);
                _messageQueue.EnqueueMessage(sensorMessage);
            }
        }
    }
}
