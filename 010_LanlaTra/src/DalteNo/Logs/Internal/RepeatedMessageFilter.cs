/*
 * Suppresses runs of identical log events by keeping the last event that passed through. An event
 * counts as identical when its formatted message, logger name, level and exception type and
 * message all match. The first repeat still passes; later repeats are ignored. The next differing
 * event, or the repeat that reaches the limit, passes with a note giving the count.
 */
using System;
using System.Threading;
using NLog;
using NLog.Filters;

namespace DalteNo.Logs.Internal {
    public class RepeatedMessageFilter : LayoutBasedFilter {
        /// <summary>
        /// Starts as an empty event, so the first real event almost always counts as different and
        /// simply becomes the stored event.
        /// </summary>
        private LogEventInfo _lastEvent = new LogEventInfo();

        private SpinLock _spinLock;

        public int MaxMessagesToSuppress { get; set; } = 100;

        private int _repeatedCount;

        public RepeatedMessageFilter() {
            // The empty layout is set because the base filter needs one; this filter compares
            // event fields itself and never uses it.
            Layout = "";
        }

        protected override FilterResult Check(LogEventInfo currentEvent)
            => CheckImplementation(currentEvent);

        public FilterResult CheckImplementation(LogEventInfo currentEvent) {
            var action = FilterResult.Neutral;
            var lockTaken = false;

            try {
                _spinLock.Enter(ref lockTaken);

                // Both exceptions null counts as equal; otherwise both must exist and have the
                // same type and message.
                var isExceptionEquivalent = currentEvent.Exception == null
                    ? _lastEvent.Exception == null
                    : _lastEvent.Exception != null
                        ? _lastEvent.Exception.GetType() == currentEvent.Exception.GetType() &&
                          string.Equals(_lastEvent.Exception.Message, currentEvent.Exception.Message)
                        : false;

                var exceptionAndMessageAreEquivalent =
                    string.Equals(_lastEvent.FormattedMessage, currentEvent.FormattedMessage, StringComparison.Ordinal)
                    && string.Equals(_lastEvent.LoggerName, currentEvent.LoggerName, StringComparison.Ordinal)
                    && _lastEvent.Level == currentEvent.Level
                    && isExceptionEquivalent;

                if(exceptionAndMessageAreEquivalent) {
                    _repeatedCount++;

                    if(_repeatedCount < MaxMessagesToSuppress) {
                        // A count of 1 lets the first repeat through, and counts of 2 and above
                        // are ignored. With the default limit, copies 3 to 100 are dropped.
                        action = _repeatedCount > 1 ? FilterResult.Ignore : FilterResult.Neutral;
                        return action;
                    }
                }

                // At the limit, the 101st copy sees a count of 100, so it passes with the prefix
                // and starts a new run.
                if(_repeatedCount > 1) {
                    currentEvent.Message =
                        string.Format("(Last message was repeated {0} times) {1}", _repeatedCount, currentEvent.Message);
                }

                _repeatedCount = 0;
                _lastEvent = currentEvent;

            }
            finally {
                if(lockTaken) {
                    _spinLock.Exit(false);
                }
            }

            return FilterResult.Neutral;
        }
    }
}
