using System;

namespace DalteNo.Telemetry.Models
{
    public class ExceptionReport
    {
        /// <summary>
        /// Timestamp is taken at construction unless an initializer sets it, so it reflects when
        /// the report object was made.
        /// </summary>
        public ExceptionReport(string loggerName, string logMessage, Exception exception)
        {
            LoggerName = loggerName;
            LogMessage = logMessage;
            Exception = exception;
        }

        /// <summary>
        /// The time the error report occurred.
        /// </summary>
        public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;

        /// <summary>
        /// The name of the Logger which logs the exception.
        /// </summary>
        public string LoggerName { get; init; }

        /// <summary>
        /// The log message of exception log event.
        /// </summary>
        public string LogMessage { get; init; }

        /// <summary>
        /// Exception that occurred.
        /// </summary>
        public Exception Exception { get; init; }
    }
}
