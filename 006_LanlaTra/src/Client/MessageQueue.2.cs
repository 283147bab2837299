using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Sensors;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;

namespace LanlaTra.Client
{
    /// <summary>
    ///     Message Queue Background Job.  Accepts message from the Sensors and sends those messages to the Telrario Service.
    /// </summary>
    public class MessageQueue : SensorBackgroundJob
    {
        /// <summary>
        /// The background job calls SendQueuedMessages to drain the queue.
        /// </summary>
        public MessageQueue() : base(SensorBackgroundJobType.MessageQueue, SendQueuedMessages)
        { }

        /// <summary>
        ///     Queue the message to be sent to the Telrario Service the next time the message queue background job runs.
        /// </summary>
        public static void EnqueueMessage(SensorMessage msg)
        {
            lock (_queueLock)
            {
                _messageQueue.Enqueue(msg);
            }
            // Signalling after the lock is released wakes the background job without holding the
            // queue lock.
            SensorBackgroundThread.SetSignal();
        }


        /// <summary>
        ///     Clears all of the messages from the queue.
        /// </summary>
        public static void Clear()
        {
            lock (_queueLock)
            {
                _messageQueue.Clear();
            }
        }

        /// <summary>
        ///     Sends all of the messages in the queue to the Telrario Service.
        /// </summary>
        public static void SendQueuedMessages(int elapsedMs)
        {
            // This unlocked count is only a quick check; the real drain happens under the lock.
            if (_messageQueue.Count > 0)
            {
                var msgList = new List<SensorMessage>();
                lock (_queueLock)
                {
                    // The queue is drained under the lock, but messages are sent outside it, so
                    // slow pipe I/O never blocks EnqueueMessage.
                    while (_messageQueue.Count > 0)
                    {
                        msgList.Add(_messageQueue.Dequeue());
                    }
                }

                for (int i = 0; i < msgList.Count; ++i)
                {
                    SensorMessage msg = msgList[i];
                    try
                    {
                        // A failed send is logged at Trace level only and the message is dropped,
                        // not requeued.
                        MessageClientManager.Instance.SendMessage(msgList[i]);
                    }
                    catch (Exception e)
                    {
                        Logging.Log(LoggingLevel.Trace, () =>
                                $"MessageQueue: Unhandled exception sending {msg.Type} message.  Error: {e}");
                    }
                }
            }
        }

        /// <summary>
        ///     This is the message queue used to store upcoming or pending messages that will be sent to
        ///     the Telrario Service.
        /// </summary>
        public static Queue<SensorMessage> _messageQueue = new Queue<SensorMessage>();
        private static object _queueLock = new object();
    }
}
