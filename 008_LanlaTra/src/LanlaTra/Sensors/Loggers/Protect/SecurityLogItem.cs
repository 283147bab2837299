using DalteNo.TeamServerMessages.ServerStartup;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// Class that holds the LogLevel and Message of a security log entry.
    /// </summary>
    internal class SecurityLogItem
    {
        /// <summary>
        /// Values are fixed at construction. Only Message is written to the file.
        /// </summary>
        public SecurityLogItem(TeamServerLogLevel logLevel, string message)
        {
            LogLevel = logLevel;
            Message = message;
        }

        public TeamServerLogLevel LogLevel { get; private set; }
        public string Message { get; private set; }
    }
}
