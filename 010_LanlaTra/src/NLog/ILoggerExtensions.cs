using System;

namespace NLog
{
    /// <summary>
    /// Logger extensions
    /// </summary>
    public static class ILoggerExtensions
    {
        /// <summary>
        /// Writes the diagnostic message and exception at the specified level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="level">The log level.</param>
        /// <param name="exception">An exception to be logged.</param>
        /// <param name="messageFunc">A function returning message to be logged.</param>
        [CLSCompliant(false)]
        public static void Log(this ILogger logger, LogLevel level, Exception exception, LogMessageGenerator messageFunc)
        {
            // The message is built only when the level is enabled, so expensive formatting costs
            // nothing at disabled levels.
            if (logger.IsEnabled(level))
                logger.Log(level, exception, messageFunc());
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the Trace level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">Exception to be logged.</param>
        /// <param name="messageFunc">A function returning message to be logged.</param>
        [CLSCompliant(false)]
        public static void Trace(this ILogger logger, Exception exception, LogMessageGenerator messageFunc)
        {
            // A null messageFunc throws ArgumentNullException only while Trace is enabled. At
            // disabled levels it is never examined, so the fault can stay hidden until logging is
            // turned up. The same holds for the Debug through Fatal methods below.
            if (logger.IsTraceEnabled)
                logger.Trace(exception, (messageFunc ?? throw new ArgumentNullException(nameof(messageFunc)))());
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the Debug level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">Exception to be logged.</param>
        /// <param name="messageFunc">A function returning message to be logged.</param>
        [CLSCompliant(false)]
        public static void Debug(this ILogger logger, Exception exception, LogMessageGenerator messageFunc)
        {
            if (logger.IsDebugEnabled)
                logger.Debug(exception, (messageFunc ?? throw new ArgumentNullException(nameof(messageFunc)))());
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the Info level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">Exception to be logged.</param>
        /// <param name="messageFunc">A function returning message to be logged.</param>
        [CLSCompliant(false)]
        public static void Info(this ILogger logger, Exception exception, LogMessageGenerator messageFunc)
        {
            if (logger.IsInfoEnabled)
                logger.Info(exception, (messageFunc ?? throw new ArgumentNullException(nameof(messageFunc)))());
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the Warn level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">Exception to be logged.</param>
        /// <param name="messageFunc">A function returning message to be logged.</param>
        [CLSCompliant(false)]
        public static void Warn(this ILogger logger, Exception exception, LogMessageGenerator messageFunc)
        {
            if (logger.IsWarnEnabled)
                logger.Warn(exception, (messageFunc ?? throw new ArgumentNullException(nameof(messageFunc)))());
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the Error level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">Exception to be logged.</param>
        /// <param name="messageFunc">A function returning message to be logged.</param>
        [CLSCompliant(false)]
        public static void Error(this ILogger logger, Exception exception, LogMessageGenerator messageFunc)
        {
            if (logger.IsErrorEnabled)
                logger.Error(exception, (messageFunc ?? throw new ArgumentNullException(nameof(messageFunc)))());
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the Fatal level.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="exception">Exception to be logged.</param>
        /// <param name="messageFunc">A function returning message to be logged.</param>
        [CLSCompliant(false)]
        public static void Fatal(this ILogger logger, Exception exception, LogMessageGenerator messageFunc)
        {
            if (logger.IsFatalEnabled)
                logger.Fatal(exception, (messageFunc ?? throw new ArgumentNullException(nameof(messageFunc)))());
        }
    }
}
