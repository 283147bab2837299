using DalteNo.Configurations;
using DalteNo.Utilities;

namespace DalteNo.Logs
{
    /// <summary>
    /// Hands the agent's logging from the start-up memory buffer to its log files: the files go
    /// to the Telrario log directory under the given log source (the logging type's name when
    /// none is given), at the configured agent.logger.level, which is then followed on change.
    /// </summary>
    public class LoggingConfigurationBridge : ILoggingConfigurationBridge
    {
        private readonly IConfiguration _configuration;
        private readonly ITelrarioDirectoryProvider _directoryProvider;

        public LoggingConfigurationBridge(IConfiguration configuration, ITelrarioDirectoryProvider directoryProvider)
        {
            _configuration = configuration;
            _directoryProvider = directoryProvider;
        }

        public void TakeControlOfLogging(LoggingType logType, string logSource = null)
        {
            Logging.Initialize(logSource ?? logType.ToString(),
                Logging.ParseLogLevel(_configuration.GetStringValue("agent.logger.level")),
                _directoryProvider.LogDirectory,
                _configuration);
        }

        /// <summary>
        /// The log files stay configured until the process ends; nothing is held here to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
