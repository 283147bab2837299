/*
 * Holds the performance-timing settings as properties, reading five configuration keys at
 * construction and rereading all five whenever a configuration change touches any of them. Readers
 * see whichever value the constructor or the change handler last assigned.
 * MaxInFlightTimerCallbacks and MinimumStepTime are fixed and never come from configuration.
 * Dispose unsubscribes from ConfigChanged; until then, the configuration holds a reference to this
 * instance and keeps updating it.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Reads & stores the performance timing config & keeps in sync with the current settings
    /// </summary>
    public class WrappedTimingConfig : IWrappedTimingConfig, IDisposable
    {

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WrappedTimingConfig));
        /// <summary>
        /// Kept so the change handler can reread values from the same configuration object the
        /// constructor used.
        /// </summary>
        private readonly Common.Configurations.IConfiguration _config;

        public bool TimingsEnabled { get; private set; }
        public int MinimumSensorOverheadMs { get; private set; }

        /// <summary>
        /// The interval time (ms) that in-flight timers are dumped to the logs.
        /// </summary>
        public int InFlightTimerIntervalMs { get; private set; }
        public int MaxInFlightTimerCallbacks { get; } = 25;

        /// <summary>
        /// new decimal(.1) converts the double 0.1 into the decimal 0.1.
        /// </summary>
        public decimal MinimumStepTime { get; } = new decimal(.1);

        public bool AssessEnabled { get; private set; }
        public bool ProtectEnabled { get; private set; }

        public WrappedTimingConfig(Common.Configurations.IConfiguration config)
        {
            _config = config;

            // because this is so low level we don't want to call any other agent code or who knows what happens
            string enabledKey = "agent.dotnet.debug.performance_timings.enable";
            // These key strings are repeated literally in OnConfigChanged, so renaming a key here
            // without changing it there would stop updates for that setting.
            string minimumSensorTimingKey = "agent.dotnet.debug.performance_timings.minimum_ms";
            string inFlightIntervalKey = "agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms";
            string assessEnabledKey = "assess.enable";
            string protectEnabledKey = "protect.enable";

            TimingsEnabled = config.GetBoolValue(enabledKey);
            MinimumSensorOverheadMs = config.GetIntValue(minimumSensorTimingKey);
            InFlightTimerIntervalMs = config.GetIntValue(inFlightIntervalKey);
            AssessEnabled = config.GetBoolValue(assessEnabledKey);
            ProtectEnabled = config.GetBoolValue(protectEnabledKey);
            // The message is built inside a lambda, so the string is only formatted if the logger
            // invokes it.
            Logger.Debug(() => $"Performance Timing Settings: enable: {TimingsEnabled}, minimum_ms: {MinimumSensorOverheadMs}, " +
                $"log_in_flight_request_interval_ms: {InFlightTimerIntervalMs}, assess: {AssessEnabled}, protect: {ProtectEnabled}");

            // Subscribing only after all five initial values are assigned means the handler can
            // never run against a half-filled instance.
            config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// A change to any one listed key rereads all five values, so a change to assess.enable
        /// alone also refreshes the timing values. Changes that touch none of these keys are
        /// ignored.
        /// </summary>
        private void OnConfigChanged(object sender, Common.Configurations.ConfigValuesChangedEventArgs args)
        {
            // because this is so low level we don't want to call any other agent code or who knows what happens
            if (args.ChangedContainsAny(new[]
            {
                "agent.dotnet.debug.performance_timings.enable",
                "agent.dotnet.debug.performance_timings.minimum_ms",
                "agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms",
                "assess.enable",
                "protect.enable"
            }))
            {
                // Reads from the stored _config rather than the sender or the event args, so
                // values always come from the configuration subscribed to in the constructor.
                TimingsEnabled = _config.GetBoolValue("agent.dotnet.debug.performance_timings.enable");
                MinimumSensorOverheadMs = _config.GetIntValue("agent.dotnet.debug.performance_timings.minimum_ms");
                InFlightTimerIntervalMs = _config.GetIntValue("agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms");
                AssessEnabled = _config.GetBoolValue("assess.enable");
                ProtectEnabled = _config.GetBoolValue("protect.enable");
                Logger.Debug(() => $"New Performance Timing Settings: enable: {TimingsEnabled}, minimum_ms: {MinimumSensorOverheadMs}, " +
                $"log_in_flight_request_interval_ms: {InFlightTimerIntervalMs}, assess: {AssessEnabled}, protect: {ProtectEnabled}");
            }
        }

        /// <summary>
        /// Removes the handler added in the constructor; after this, the properties keep their last
        /// values and no longer follow configuration changes.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
