using DalteNo.TeamServerMessages.ServerStartup;

namespace LanlaTra.Product.Protect.Loggers
{
    /// <summary>
    /// The security log file.
    /// </summary>
    public interface ISecurityFileLogger
    {
        void Log(TeamServerLogLevel logLevel, string logMessage);

        bool IsTraceEnabled();

        bool IsDebugEnabled();

        bool IsWarnEnabled();

        void Update();
    }
}
