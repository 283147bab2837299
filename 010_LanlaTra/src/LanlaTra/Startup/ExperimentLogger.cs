/*
 * Provides the experiment hook that ComponentInitializer calls once during startup, after the
 * sensor plugins are initialized. Log has an empty body, so calling it currently has no effect.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Startup
{
    /// <summary>Handles experimental functionality during startup</summary>
    public class ExperimentLogger : IExperimentLogger
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ExperimentLogger));

        private readonly IConfiguration _config;

        /// <summary>Constructor</summary>
        /// <param name="config">Telrario configuration</param>
        public ExperimentLogger(IConfiguration config)
        {
            _config = config;
        }

        /// <inheritdoc />
        public void Log()
        {
        }
    }
}
