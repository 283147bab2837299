using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Targets
{
    public class MemoryBufferTarget : Target
    {
        public int MessageCount => _messages.Count;
        public int MaxMessageCount { get; set; } = 10000;

        /// <summary>
        /// DroppedMessageCount is lossy in multi-thread situations because we intentionally don't lock the collection, and
        /// increment a count.  We could use Interlocked.Increment, but this really doesn't require an accurate number, but it's helpful for reporting time.
        /// </summary>
        public int DroppedMessageCount { get; private set; }

        /// <summary>
        /// The queue is never locked, so the count check and enqueue can race and slightly exceed
        /// MaxMessageCount.
        /// </summary>
        private readonly ConcurrentQueue<LogEventInfo> _messages = new ConcurrentQueue<LogEventInfo>();
        public MemoryBufferTarget()
        {
            OptimizeBufferReuse = true;
        }

        public MemoryBufferTarget(string name) : this()
        {
            Name = name;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            WriteCore(logEvent);
        }

        public void WriteCore(LogEventInfo logEvent)
        {
            // When full, new events are dropped rather than old ones evicted, so the earliest
            // messages survive.
            if (_messages.Count >= MaxMessageCount)
            {
                DroppedMessageCount++;
                return;
            }
            _messages.Enqueue(logEvent);
        }

        public IReadOnlyList<LogEventInfo> TakeMessages(out int droppedMessages)
        {
            // The dropped count is read but not reset, so later calls report the running total.
            droppedMessages = DroppedMessageCount;
            var list = new List<LogEventInfo>(_messages.Count);
            // Drains until empty; events enqueued concurrently may land in this list or stay for
            // the next call.
            while (_messages.TryDequeue(out var message))
            {
                list.Add(message);
            }

            return list;
        }
    }
}
