using System;
using NLog;

namespace DalteNo.Extensions
{
    /// <summary>
    /// Logging helpers on NLog loggers. Written from its callers.
    /// </summary>
    public static class NLogLoggerExtensions
    {
        /// <summary>
        /// Logs an error with the whole exception: its type, message, stack trace and every inner
        /// exception.
        /// </summary>
        public static void LogFullException(this ILogger logger, Exception exception)
        {
            logger.Error(exception, "Unhandled exception: {0}", exception.ToString());
        }
    }
}
