using NLog;
using NLog.Filters;
using NLog.Layouts;
using System;
using System.Threading;

namespace DalteNo.Logs {
    /// <summary>
    /// This filter will skip identical log messages if nothing else was logged in
    /// the meantime.
    /// </summary>
    public class RepeatedMessageFilter : LayoutBasedFilter {
        /// <summary>
        /// A SpinLock is a struct, so this field must stay a mutable field; making it readonly
        /// would make Enter work on a copy.
        /// </summary>
        private SpinLock repeatFilterLock = new SpinLock();
        private LogEventInfo previousEvent = new LogEventInfo();
        private int suppressedMessages;
        private int RepeatedMessageValue = 100;

        public int MaxMessagesToSuppress {
            get {
                return RepeatedMessageValue;
            }
            set {
                RepeatedMessageValue = value;
            }
        }

        public RepeatedMessageFilter() {
            // The empty layout is not used in the check; comparison is by message, logger name and
            // level.
            Layout = "";
        }

        /// <summary>
        /// Checks the current event
        /// </summary>
        /// <param name="currentEvent"></param>
        /// <returns><see cref="FilterResult"/></returns>
        protected override FilterResult Check(LogEventInfo currentEvent) {
            return CheckImplementation(currentEvent);
        }

        /// <summary>
        /// Checks the current event
        /// </summary>
        /// <param name="currentEvent"></param>
        /// <returns><see cref="FilterResult"/></returns>
        public FilterResult CheckImplementation(LogEventInfo currentEvent) {
            var lockTaken = false;
            try {
                repeatFilterLock.Enter(ref lockTaken);
                // A repeat means the same formatted message, logger and level as the last event that was
                // let through.
                if(string.Equals(this.previousEvent.FormattedMessage, currentEvent.FormattedMessage, StringComparison.Ordinal) &&
                    string.Equals(this.previousEvent.LoggerName, currentEvent.LoggerName, StringComparison.Ordinal) &&
                    this.previousEvent.Level == currentEvent.Level) {
                    suppressedMessages++;
                    // The first repeat is allowed through. Further repeats are hidden until the
                    // count reaches MaxMessagesToSuppress; at 100, that repeat is logged with the
                    // count prefix and the count starts again.
                    if((suppressedMessages > 1) && (suppressedMessages < MaxMessagesToSuppress)) {
                        return FilterResult.Ignore;
                    }
                    if(suppressedMessages < MaxMessagesToSuppress) {
                        return FilterResult.Neutral;
                    }
                }

                // log the message if >1 was suppressed.
                if(suppressedMessages > 1) {
                    // This changes the event itself, so other rules and targets see the prefixed
                    // text.
                    currentEvent.Message = string.Format("(Last message was repeated {0} times) {1}",
                            suppressedMessages, currentEvent.Message);
                }

                suppressedMessages = 0;
                this.previousEvent = currentEvent;
            }
            finally {
                if(lockTaken) {
                    repeatFilterLock.Exit(false);
                }
            }
            return FilterResult.Neutral;
        }
    }
}
