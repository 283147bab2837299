using System.IO;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace DalteNo.Logs.Internal.Rules
{
    /// <summary>
    /// Routes the Insights JSON lines that InsightsLogWriter writes to "WellKnown.Insights" into
    /// their own file beside the agent's logs, with the same rollover as the communication log.
    /// </summary>
    public class InsightsRuleConvention : ILoggerRuleConvention
    {
        public LoggingRule CreateRule(LoggingSettings settings)
        {
            var fileName = Path.Combine(new SimpleLayout(settings.LogDirectory).FixedText,
                                        $"{settings.LogSource}_Insights");
            var fileTarget = new FileTarget
            {
                FileName = $"{fileName}.log",
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = settings.ArchivedFileCount > 0
                    ? settings.FileRollSizeMb * 1024 * 1024
                    : -1,
                ArchiveFileName = $"{fileName}.{{#}}.log",
                KeepFileOpen = false,
                ConcurrentWrites = false,
                EnableFileDelete = true,
                MaxArchiveFiles = settings.ArchivedFileCount,
                WriteBom = false,
                Layout = "${message}"
            };
            var target = new AsyncTargetWrapper
            {
                WrappedTarget = fileTarget,
                TimeToSleepBetweenBatches = 1
            };

            // Final keeps the Insights lines out of the global log.
            var rule = new LoggingRule("WellKnown.Insights", target)
            {
                Final = true
            };

            rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
            return rule;
        }
    }
}
