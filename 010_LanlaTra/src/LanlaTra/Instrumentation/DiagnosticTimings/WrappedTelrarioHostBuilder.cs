/*
 * Wraps TelrarioHostBuilder.InitializeOnce with a startup profiler. It starts a profiler named
 * after the host type, runs initialization, stops the profiler, and logs the duration with a
 * plain-text rendering of the profiler. The outcome is returned unchanged.
 */
using StackExchange.Profiling;
using System;
using Autofac;
using DalteNo.DiagnosticTimings;
using DalteNo.Logs;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    #nullable enable
    public static class WrappedTelrarioHostBuilder
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(typeof(WrappedTelrarioHostBuilder).Name);

        /// <summary>
        /// Wraps the TelrarioHostBuilder.InitializeOnce() function
        /// </summary>
        public static BuildOutcome<T> InitializeOnce<T>(
            Action<ContainerBuilder> resolverConfig,
            Action<string> logCatastrophicError)
            where T : class, IBaseTelrarioHost
        {
            var stopwatch = StartupTelrarioMiniProfiler.StartNew($"Startup {typeof(T).Name}");

            var ret = TelrarioHostBuilder.InitializeOnce<T>(resolverConfig, logCatastrophicError);
            
            // Only log the running time if init was actually attempted
            stopwatch.Stop();
            // Stop is called before the check, so the measured time covers only InitializeOnce
            // whatever the outcome. The outcome is returned whether or not anything is logged.
            if (ret.InitializationAttempted)
            {
                // N3 formats the milliseconds with three decimals; for example, 1234.5 prints as
                // 1,234.500 under an en-US culture.
                Logger.Info($"Startup took {stopwatch.DurationMilliseconds:N3} ms, {stopwatch.RenderPlainText()}");
            }

            return ret;
        }
    }
}
