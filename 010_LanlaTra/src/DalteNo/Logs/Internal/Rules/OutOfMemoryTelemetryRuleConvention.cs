/*
 * Creates a rule that sends every event, Trace through Fatal, from all loggers to a new
 * OutOfMemoryTelemetryTarget each time it is called.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using DalteNo.Logs.Internal.Targets;


namespace DalteNo.Logs.Internal.Rules
{
  public class OutOfMemoryTelemetryRuleConvention : ILoggerRuleConvention
  {
    public LoggingRule CreateRule(LoggingSettings settings)
    {
      var telemetryTarget = new OutOfMemoryTelemetryTarget();

      var rule = new LoggingRule("*", telemetryTarget);
      rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);

      return rule;

    }
  }
}
