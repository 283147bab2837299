/*
 * Times TakeControlOfLogging in a startup profiler step named after the method, and otherwise
 * forwards calls to the wrapped logging configuration bridge.
 */
using DalteNo.DiagnosticTimings;
using StackExchange.Profiling;
using DalteNo.Logs;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedLoggingConfigurationBridge : ILoggingConfigurationBridge
    {
        private readonly LoggingConfigurationBridge _loggingConfigurationBridge;

        public WrappedLoggingConfigurationBridge(LoggingConfigurationBridge loggingConfigurationBridge)
        {
            _loggingConfigurationBridge = loggingConfigurationBridge;
        }

        public void TakeControlOfLogging(LoggingType logType, string logSource)
        {
            using (StartupTelrarioMiniProfiler.Current.Step("LoggingConfigurationBridge.TakeControlOfLogging"))
            {
                _loggingConfigurationBridge.TakeControlOfLogging(logType, logSource);
            }
        }

        /// <summary>
        /// Dispose is forwarded directly, so disposing the wrapper also disposes the bridge it was
        /// given. No profiler step is recorded for it.
        /// </summary>
        public void Dispose()
        {
            _loggingConfigurationBridge.Dispose();
        }
    }
}
