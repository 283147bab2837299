namespace DalteNo.Logs
{
    using System;
    using System.Threading;

    /// <summary>
    /// Messages that can be uploaded.
    /// </summary>
    public class LogMessage
    {
        private readonly object[] args;

        private readonly string dateTimeStamp;

        private readonly LoggingLevel logLevel;

        private readonly string message;

        private readonly bool shouldAlwaysBeLogged;

        private readonly int threadId;

        /// <summary>
        /// Optional additional info about the message.
        /// </summary>
        public object[] Args
        {
            get => this.args;
        }

        /// <summary>
        /// The date and time of this message in yyyy.MM.dd HH:mm:ss.fff format, with a tab between date and time.
        /// </summary>
        public string DateTimeStamp
        {
            get => this.dateTimeStamp;
        }

        /// <summary>
        /// Indicate what level the message should be logged at.
        /// </summary>
        public LoggingLevel LogLevel
        {
            get => this.logLevel;
        }

        /// <summary>
        /// The message to log.
        /// </summary>
        public string Message
        {
            get => this.message;
        }

        /// <summary>
        /// Indicate whether this message should always be logged, even under load.
        /// </summary>
        public bool ShouldAlwaysBeLogged
        {
            get => this.shouldAlwaysBeLogged;
        }

        /// <summary>
        /// The ID of the thread where this message was logged from.
        /// </summary>
        public int ThreadId
        {
            get => this.threadId;
        }

        /// <summary>
        /// Creates a new log message
        /// </summary>
        public LogMessage(LoggingLevel logLevel, string message, object[] args = null, bool shouldAlwaysBeLogged = false)
        {
            // The array reference is stored as given, so later changes by the caller to its
            // elements show up here.
            this.args = args;
            // Local time, not UTC, is used; for example, 2024.03.05 14:07:09.123 becomes
            // "2024.03.05", then a tab, then "14:07:09.123".
            this.dateTimeStamp = DateTime.Now.ToString("yyyy.MM.dd\tHH:mm:ss.fff");
            this.logLevel = logLevel;
            this.message = message;
            this.shouldAlwaysBeLogged = shouldAlwaysBeLogged;
            // This captures the thread that creates the message, so messages built on another
            // thread carry that thread's ID.
            this.threadId = Thread.CurrentThread.ManagedThreadId;
        }
    }
}
