/*
 * Builds a catch-all rule that sends Warn through Fatal events to a new exception telemetry
 * target; it is not Final, so other rules still see the same events.
 */
using NLog;
using NLog.Config;

namespace DalteNo.Logs.Internal.Rules
{
    public class ExceptionTelemetryRuleConvention : ILoggerRuleConvention
    {
        public LoggingRule CreateRule(LoggingSettings settings)
        {
            var target = new Targets.ExceptionTelemetryTarget();
            var rule = new LoggingRule("*", target);
            rule.EnableLoggingForLevels(LogLevel.Warn, LogLevel.Fatal);
            return rule;
        }
    }
}
