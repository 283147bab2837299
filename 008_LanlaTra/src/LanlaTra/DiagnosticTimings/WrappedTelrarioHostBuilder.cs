/*
 * Runs TelrarioHostBuilder.InitializeOnce for host type T under a new startup profiler named after
 * T. The duration and plain-text timings are logged only when initialization was attempted, and
 * the outcome is returned unchanged.
 */
using System;
using DalteNo.Logs;

namespace LanlaTra.DiagnosticTimings;

public static class WrappedTelrarioHostBuilder
{
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("WrappedTelrarioHostBuilder");

    public static BuildOutcome<T> InitializeOnce<T>(Action<Autofac.ContainerBuilder> resolverConfig, Action<string> logCatastrophicError) where T : class, IBaseTelrarioHost
    {
        var profiler = StartupTelrarioMiniProfiler.StartNew("Startup " + typeof(T).Name);
        var outcome = TelrarioHostBuilder.InitializeOnce<T>(resolverConfig, logCatastrophicError);
        // The profiler stops before logging, so the logged duration covers only the build call.
        profiler.Stop(false);

        if (outcome.InitializationAttempted)
        {
            Logger.Info($"Startup took {profiler.DurationMilliseconds:N3} ms, {profiler.RenderPlainTextForStartupTimings()}");
        }

        return outcome;
    }
}
