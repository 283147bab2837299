/*
 * Each run drains the tracker's concurrent observed-routes queue and enqueues one observed-route
 * message per route, with no timer or batching.
 */
using System.Collections.Concurrent;
using DalteNo.SensorsMessages;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// A job that sends observed routes messages to TeamServer
    /// </summary>
    public class SendObservedRoutesJob : SimpleSensorBackgroundJob
    {
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly MessageQueue _messageQueue;

        public SendObservedRoutesJob(IApplicationActivityTracker applicationActivityTracker, MessageQueue messageQueue) : base(SensorBackgroundJobType.SendObservedRoutes)
        {
            _applicationActivityTracker = applicationActivityTracker;
            _messageQueue = messageQueue;
            DelegateMethod = SendObservedRoutes;
        }
        private void SendObservedRoutes(int elapsedMs)
        {
            var observedRoutes = _applicationActivityTracker.ObservedRoutes;
            // TryDequeue stops once the queue is empty; routes that other threads add during the
            // loop can be sent in this same run.
            while (observedRoutes.TryDequeue(out ObservedRouteDTO route))
            {
                var msg = new SensorMessage(ProfilerMessageType.ObservedRoute, route);
                _messageQueue.EnqueueMessage(msg);
            }
        }
    }
}
