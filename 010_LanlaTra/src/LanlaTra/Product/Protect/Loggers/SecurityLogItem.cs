/*
 * Immutable pair of a level and message text that SecurityFileLogger queues; only Message is
 * written to the file.
 */
using DalteNo.TeamServerMessages.ServerStartup;

namespace LanlaTra.Product.Protect.Loggers
{
    internal class SecurityLogItem
    {
        public SecurityLogItem(TeamServerLogLevel logLevel, string message)
        {
            LogLevel = logLevel;
            Message = message;
        }

        public TeamServerLogLevel LogLevel { get; }
        public string Message { get; }
    }
}
