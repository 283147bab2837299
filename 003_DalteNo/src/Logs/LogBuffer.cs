namespace DalteNo.Logs
{
    using System.Collections.Generic;

    /// <summary>
    /// An internal buffer to hold <see cref="LogMessage"/> messages that have not been flushed yet
    /// to the server.
    /// </summary>
    public class LogBuffer
    {
        /// <summary>
        /// The maximum number of messages that this buffer is configured to hold.
        /// </summary>
        public static readonly int MaxMessageCount = 1000;

        private Queue<LogMessage> buffer = new Queue<LogMessage>();

        private readonly object bufferLock = new object();

        private int droppedMessageCount;

        /// <summary>
        /// Gets the current count of messages in the buffer.
        /// </summary>
        public int MessageCount
        {
            get
            {
                lock (this.bufferLock)
                {
                    if (this.buffer == null) return 0;
                    return this.buffer.Count;
                }
            }
        }

        /// <summary>
        /// Gets the number of messages that were dropped because the count constraint was reached.
        /// </summary>
        public int DroppedMessageCount
        {
            // This is read without the lock, so the value may lag behind a concurrent increment.
            get => this.droppedMessageCount;
            private set => this.droppedMessageCount = value;
        }

        /// <summary>
        /// Enqueues a message if possible. No guarantees are made about the state of your request.
        /// </summary>
        public void EnqueueMessage(LoggingLevel logLevel, string message, object[] args = null, bool shouldAlwaysBeLogged = false)
        {
            lock (this.bufferLock)
            {
                // Once the messages have been retrieved, new messages are discarded without being
                // counted as dropped.
                if (this.buffer == null) return;

                // The cap applies to every message, including those flagged to always be logged;
                // the newest message is the one lost, and the earlier ones stay.
                if (this.buffer.Count >= MaxMessageCount)
                {
                    // The increment happens inside the lock, so concurrent drops are not lost.
                    this.DroppedMessageCount++;
                    return;
                }

                this.buffer.Enqueue(new LogMessage(logLevel, message, args, shouldAlwaysBeLogged));
            }
        }

        /// <summary>
        /// Gets the messages in this buffer. Null indicates the messages have already been retrieved.
        /// </summary>
        public LogMessage[] GetMessages()
        {
            lock (this.bufferLock)
            {
                if (this.buffer != null)
                {
                    // The array is a snapshot in enqueue order, so the oldest message comes first.
                    var messages = this.buffer.ToArray();
                    // Setting the queue to null makes this a one-time handoff; later calls return
                    // null, and later enqueues are silently ignored.
                    this.buffer = null;
                    return messages;
                }
            }

            return null;
        }
    }
}
