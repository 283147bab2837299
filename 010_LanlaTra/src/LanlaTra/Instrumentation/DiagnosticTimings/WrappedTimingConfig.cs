/*
 * Holds performance-timing settings that are read from configuration at construction and reread
 * whenever a relevant key changes, logging the values each time they load. Five settings follow
 * configuration, while the in-flight callback cap and the minimum step time are constants set
 * once. Dispose detaches the change handler from the configuration.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using System;

  using DalteNo.Configurations;
  using DalteNo.Logs;
  using NLog;

  public class WrappedTimingConfig : IWrappedTimingConfig, IDisposable
  {
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WrappedTimingConfig));
    private readonly IConfiguration _config;

    public bool TimingsEnabled { get; private set; }

    public int MinimumSensorOverheadMs { get; private set; }

    public int InFlightTimerIntervalMs { get; private set; }

    /// <summary>
    /// Only the constructor sets this and MinimumStepTime, so configuration changes never alter
    /// them.
    /// </summary>
    public int MaxInFlightTimerCallbacks { get; }

    public decimal MinimumStepTime { get; }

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
      MaxInFlightTimerCallbacks = 25;
      MinimumStepTime = 0.1M;
      Logger.Debug(() => $"Performance Timing Settings: enable: {TimingsEnabled}, minimum_ms: {MinimumSensorOverheadMs}, " +
                         $"log_in_flight_request_interval_ms: {InFlightTimerIntervalMs}, assess: {AssessEnabled}, protect: {ProtectEnabled}");
      // The subscription keeps this instance reachable from the configuration until Dispose
      // unsubscribes it.
      config.ConfigChanged += OnConfigChanged;
    }

    private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs args)
    {
      // Changes to unrelated keys return early and leave all five values as they were. If any
      // listed key changed, all five are reread together.
      if (!args.ChangedContainsAny("agent.dotnet.debug.performance_timings.enable", "agent.dotnet.debug.performance_timings.minimum_ms",
                                   "agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms", "assess.enable", "protect.enable"))
      {
        return;
      }

      TimingsEnabled = _config.GetBoolValue("agent.dotnet.debug.performance_timings.enable");
      MinimumSensorOverheadMs = _config.GetIntValue("agent.dotnet.debug.performance_timings.minimum_ms");
      InFlightTimerIntervalMs = _config.GetIntValue("agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms");
      AssessEnabled = _config.GetBoolValue("assess.enable");
      ProtectEnabled = _config.GetBoolValue("protect.enable");
      Logger.Debug(() => $"New Performance Timing Settings: enable: {TimingsEnabled}, minimum_ms: {MinimumSensorOverheadMs}, " +
                         $"log_in_flight_request_interval_ms: {InFlightTimerIntervalMs}, assess: {AssessEnabled}, protect: {ProtectEnabled}");
    }

    public void Dispose()
    {
      _config.ConfigChanged -= OnConfigChanged;
    }
  }
}
