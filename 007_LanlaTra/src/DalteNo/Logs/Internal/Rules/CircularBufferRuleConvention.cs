/*
 * Builds an NLog rule that routes events from every logger, through the "*" pattern, to a
 * circular-buffer target wrapping the injected buffer.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

#nullable enable

namespace DalteNo.Logs.Internal.Rules
{
    public class CircularBufferRuleConvention : ILoggerRuleConvention
    {
        private readonly LoggingCircularBuffer _buffer;

        public CircularBufferRuleConvention(LoggingCircularBuffer buffer)
        {
            _buffer = buffer;
        }

        public LoggingRule CreateRule(LoggingSettings settings)
        {
            var target = new Targets.CircularBufferTarget(_buffer);
            var rule = new LoggingRule("*", target);
            // Without the testing flag the rule has no levels enabled, so it is returned but
            // matches no events.
            if (settings.TestingLogBufferEnabled)
            {
                rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
            }
            return rule;
        }
    }
}
