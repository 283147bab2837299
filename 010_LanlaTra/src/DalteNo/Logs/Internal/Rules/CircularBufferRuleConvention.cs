/*
 * Builds a catch-all NLog rule whose circular-buffer target writes into the injected buffer, with
 * levels enabled only when the testing log buffer setting is on.
 */
using NLog;
using NLog.Config;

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
            // A rule made from just a pattern and a target starts with no levels enabled, so
            // without the flag below it matches nothing.
            var rule = new LoggingRule("*", target);

            if (settings.TestingLogBufferEnabled)
            {
                rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
            }

            return rule;
        }
    }
}
