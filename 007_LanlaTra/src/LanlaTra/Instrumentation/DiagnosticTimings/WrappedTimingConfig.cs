/*
 * Holds the performance-timing settings read from configuration and keeps them current. The
 * constructor reads five keys, logs them and subscribes to ConfigChanged. The handler rereads all
 * five whenever any of them changes. Readers see the properties change in place, so two reads
 * during one request can return different values. The in-flight callback cap and the minimum step
 * time are fixed in code and never reread. Dispose unsubscribes from the event; until then the
 * configuration object keeps this instance reachable through its handler.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedTimingConfig: IWrappedTimingConfig, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WrappedTimingConfig));
        private readonly IConfiguration _config;

        public bool TimingsEnabled { get; private set; }
        public int MinimumSensorOverheadMs { get; private set; }
        public int InFlightTimerIntervalMs { get; private set; }
        public int MaxInFlightTimerCallbacks { get; } = 25;
        public decimal MinimumStepTime { get; } = 0.1M;
        public bool AssessEnabled { get; private set; }
        public bool ProtectEnabled { get; private set; }

        public WrappedTimingConfig(IConfiguration config)
        {
            _config = config;
            TimingsEnabled = config.GetBoolValue("agent.dotnet.debug.performance_timings.enable");
            MinimumSensorOverheadMs = config.GetIntValue("agent.dotnet.debug.performance_timings.minimum_ms");
            InFlightTimerIntervalMs = config.GetIntValue("agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms");
            AssessEnabled = config.GetBoolValue("assess.enable");
            ProtectEnabled = config.GetBoolValue("protect.enable");
            // The lambda defers building the message string until the logger actually writes a
            // Debug entry.
            Logger.Debug(
                () => $"Performance Timing Settings: enable: {TimingsEnabled}, minimum_ms: {MinimumSensorOverheadMs}, " +
                      $"log_in_flight_request_interval_ms: {InFlightTimerIntervalMs}, assess: {AssessEnabled}, protect: {ProtectEnabled}");
            // Subscribed only after the initial values are set, so the handler never runs against
            // unset properties.
            config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object? sender, ConfigValuesChangedEventArgs args)
        {
            // Changes to unrelated keys return early. When any watched key changes, all five
            // values are reread together rather than only the changed one.
            if (!args.ChangedContainsAny(
                "agent.dotnet.debug.performance_timings.enable",
                "agent.dotnet.debug.performance_timings.minimum_ms",
                "agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms",
                "assess.enable",
                "protect.enable"))
            {
                return;
            }

            TimingsEnabled = _config.GetBoolValue("agent.dotnet.debug.performance_timings.enable");
            MinimumSensorOverheadMs = _config.GetIntValue("agent.dotnet.debug.performance_timings.minimum_ms");
            InFlightTimerIntervalMs = _config.GetIntValue("agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms");
            AssessEnabled = _config.GetBoolValue("assess.enable");
            ProtectEnabled = _config.GetBoolValue("protect.enable");
            Logger.Debug(
                () => $"New Performance Timing Settings: enable: {TimingsEnabled}, minimum_ms: {MinimumSensorOverheadMs}, " +
                      $"log_in_flight_request_interval_ms: {InFlightTimerIntervalMs}, assess: {AssessEnabled}, protect: {ProtectEnabled}");
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
