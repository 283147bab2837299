using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// Writes to the security log file for the application given by Application.
    /// </summary>
    public interface ISecurityFileLogger
    {
        /// <summary>
        /// The application associated with these logs.
        /// </summary>
        AppInfo Application { get; }

        /// <summary>
        /// Indicates if the log level "WARN" has been enabled.
        /// </summary>
        bool IsWarnEnabled();

        /// <summary>
        /// Indicates if the log level "DEBUG" has been enabled.
        /// </summary>
        bool IsDebugEnabled();

        /// <summary>
        /// Indicates if the log level "TRACE" has been enabled.
        /// </summary>
        bool IsTraceEnabled();

        /// <summary>
        /// Logs the given message under the given log level, if it's enabled.
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="logMessage"></param>
        void Log(LogLevel logLevel, string logMessage);
    }
}
