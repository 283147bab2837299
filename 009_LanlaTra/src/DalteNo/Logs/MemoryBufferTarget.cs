using NLog;
using NLog.Targets;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Logs {

    /// <summary>
    /// An NLog target that stores messages in a memory buffer.
    /// </summary>
    public class MemoryBufferTarget : Target {
        /// <summary>
        /// This count is written under the lock but read without it.
        /// </summary>
        private int DroppedMessageCountBackField;
        private Queue<LogEventInfo> LogQueueBackField = new Queue<LogEventInfo>();
        private readonly object LockObjectBackField = new object();
        /// <summary>
        /// Above this many queued events, new events are counted as dropped instead of being
        /// stored.
        /// </summary>
        private readonly int MaxMessageCountBackField = 10000;

        public int MaxMessageCount { get { return MaxMessageCountBackField; } }

        public int MessageCount {
            get {
                lock(LockObjectBackField) {
                    // The queue is null after Reset, and it is never recreated. From then on the
                    // target stores nothing and reports zero messages.
                    if(LogQueueBackField == null) {
                        return 0;
                    }

                    return LogQueueBackField.Count;
                }
            }
        }

        public int DroppedMessageCount {
            get {
                return DroppedMessageCountBackField;
            }

            private set {
                DroppedMessageCountBackField = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryBufferTarget" /> class.
        /// </summary>
        public MemoryBufferTarget() {
            OptimizeBufferReuse = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryBufferTarget" /> class.
        /// </summary>
        /// <param name="name">Name of the target.</param>
        public MemoryBufferTarget(string name) : this() {
            Name = name;
        }

        /// <summary>
        /// Writes the specified log event to the queue
        /// </summary>
        /// <param name="logEvent">The log event.</param>
        protected override void Write(LogEventInfo logEvent) {
            lock(LockObjectBackField) {
                // Events that arrive after the buffer was taken are discarded silently; they are
                // not counted as dropped.
                if(LogQueueBackField == null) {
                    return;
                }

                if(LogQueueBackField.Count >= MaxMessageCount) {
                    DroppedMessageCount++;
                    return;
                }

                LogQueueBackField.Enqueue(logEvent);
            }
        }

        /// <summary>
        /// One-shot: returns the buffered events in arrival order and disables the buffer. Later
        /// calls return null and report zero dropped.
        /// </summary>
        public IList<LogEventInfo> TakeMessages(out int droppedMessages) {
            lock(LockObjectBackField) {
                droppedMessages = DroppedMessageCount;
                if(LogQueueBackField != null) {
                    var retVal = LogQueueBackField.ToList();
                    Reset();
                    return retVal;
                }
            }
            return null;
        }

        public void Reset() {
            lock(LockObjectBackField) {
                LogQueueBackField = null;
                DroppedMessageCount = 0;
            }
        }
    }
}
