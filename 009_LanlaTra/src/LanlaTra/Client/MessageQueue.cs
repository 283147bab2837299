/*
 * Buffers sensor messages from any thread in a concurrent FIFO queue and sends them through the
 * message client when the background job runs its delegate. EnqueueMessage adds a message and
 * signals the background thread; SendQueuedMessages, registered as the delegate, drains the queue
 * and sends the messages in order.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.BackgroundJobs;

namespace LanlaTra.Client
{
    /// <summary>
    /// Queues messages that are sent FIFO from the background thread.
    /// </summary>
    public class MessageQueue : SimpleSensorBackgroundJob
    {
        private readonly IMessageClient _messageClient;
        private readonly ConcurrentQueue<SensorMessage> _queue = new ConcurrentQueue<SensorMessage>();

        public MessageQueue(IMessageClient messageClient) : base(SensorBackgroundJobType.MessageQueue)
        {
            _messageClient = messageClient;
            DelegateMethod = SendQueuedMessages;
        }

        public void SendQueuedMessages(int elapsedMs)
        {
            if (_queue.IsEmpty == false)
            {
                // Draining into a list first means messages enqueued while this batch is being
                // sent wait for the next run.
                var msgs = new List<SensorMessage>();
                while (_queue.TryDequeue(out var msg))
                {
                    msgs.Add(msg);
                }

                for (int i = 0; i < msgs.Count; i++)
                {
                    // Each send has its own try, so one failure does not stop the rest; a failed
                    // message is logged and dropped, not requeued.
                    try
                    {
                        _messageClient.SendMessage(msgs[i]);
                    }
                    catch (System.Exception e)
                    {
                        Logging.LogError(() => $"MessageQueue: Unhandled exception sending {msgs[i].Type} message.  Error: {e}");
                    }
                }
            }
        }

        /// <summary>
        /// Enqueues a message, which will be sent on the dedicated message thread.
        ///
        /// Note: This method is thread-safe.
        /// </summary>
        public void EnqueueMessage(SensorMessage msg)
        {
            _queue.Enqueue(msg);

            SensorBackgroundThread.SetSignal();
        }
    }
}
