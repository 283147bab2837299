/*
 * Wraps a LoggingConfigurationBridge so TakeControlOfLogging is timed as a step on the current
 * startup profiler, with log type and source forwarded as given.
 */
using DalteNo.Logs;

namespace LanlaTra.DiagnosticTimings;

public class WrappedLoggingConfigurationBridge: ILoggingConfigurationBridge
{
    private readonly LoggingConfigurationBridge _loggingConfigurationBridge;

    public WrappedLoggingConfigurationBridge(LoggingConfigurationBridge loggingConfigurationBridge)
    {
        _loggingConfigurationBridge = loggingConfigurationBridge;
    }

    public void TakeControlOfLogging(LoggingType logType, string logSource)
    {
        using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(LoggingConfigurationBridge)}.{nameof(TakeControlOfLogging)}"))
        {
            _loggingConfigurationBridge.TakeControlOfLogging(logType, logSource);
        }
    }

    /// <summary>
    /// Disposal goes straight to the wrapped bridge with no profiler step.
    /// </summary>
    public void Dispose()
    {
        _loggingConfigurationBridge.Dispose();
    }
}
