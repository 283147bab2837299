/*
 * Buffers sensor messages and sends them to the service from the background thread. EnqueueMessage
 * can be called from any thread and wakes the background thread. Each tick drains the whole queue
 * and sends the messages one at a time, so a failed send is logged and dropped without stopping
 * the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.BackgroundJobs;

namespace LanlaTra.Client
{
    public class MessageQueue : SimpleSensorBackgroundJob
    {
        private readonly IMessageClient _messageClient;
        private readonly ConcurrentQueue<SensorMessage> _messageQueue = new ConcurrentQueue<SensorMessage>();

        public MessageQueue(IMessageClient messageClient) : base(SensorBackgroundJobType.MessageQueue)
        {
            _messageClient = messageClient;
            DelegateMethod = SendQueuedMessages;
        }

        /// <summary>
        /// Send a queued message to the service
        /// </summary>
        public void SendQueuedMessages(int elapsedMs)
        {
            if (_messageQueue.IsEmpty)
            {
                return;
            }

            var messageBatch = new List<SensorMessage>();

            // Draining into a list first fixes the batch, so messages enqueued while sending wait
            // for the next tick.
            while (_messageQueue.TryDequeue(out var queuedMsg))
            {
                messageBatch.Add(queuedMsg);
            }

            for (int index = 0; index < messageBatch.Count; index++)
            {
                var msg = messageBatch[index];
                try
                {
                    // Messages are sent in the order they were enqueued, and a failed message is
                    // not retried.
                    _messageClient.SendMessage(messageBatch[index]);
                }
                catch (Exception ex)
                {
                    Logging.LogError(
                        () =>
                            $"MessageQueue: Unhandled exception sending {msg.Type} message.  Error: {ex}");
                }
            }
        }

        public void EnqueueMessage(SensorMessage msg)
        {
            _messageQueue.Enqueue(msg);
            // Wakes the background thread early instead of letting it wait up to one second.
            SensorBackgroundThread.SetSignal();
        }
    }
}
