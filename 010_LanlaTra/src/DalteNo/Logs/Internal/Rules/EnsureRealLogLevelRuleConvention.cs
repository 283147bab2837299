/*
 * Turns the configured log level into a rule that sends events from Warn up to just below that
 * level into a NullTarget, marked Final so rules after it never see them.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Rules
{
    public class EnsureRealLogLevelRuleConvention : ILoggerRuleConvention
    {
        public LoggingRule CreateRule(LoggingSettings settings)
        {
            var normalized = NLogManager.GetLogLevelFromSetting(settings.LogLevel);

            switch (normalized.Ordinal)
            {
                case int ordinal when ordinal == LogLevel.Error.Ordinal:
                    return new LoggingRule("*", LogLevel.Warn, LogLevel.Warn, new NullTarget())
                    {
                        Final = true
                    };
                // With a Fatal setting, a Warn or Error event matches here and is dropped, while a
                // Fatal event does not match and goes on to later rules.
                case int ordinal when ordinal == LogLevel.Fatal.Ordinal:
                    return new LoggingRule("*", LogLevel.Warn, LogLevel.Error, new NullTarget())
                    {
                        Final = true
                    };
                case int ordinal when ordinal == LogLevel.Off.Ordinal:
                    return new LoggingRule("*", LogLevel.Warn, LogLevel.Fatal, new NullTarget())
                    {
                        Final = true
                    };
                // For any other level the rule matches only that one level and is not Final, so
                // matching events still continue to later rules.
                default:
                    return new LoggingRule("*", normalized, normalized, new NullTarget())
                    {
                        Final = false
                    };
            }
        }
    }
}
