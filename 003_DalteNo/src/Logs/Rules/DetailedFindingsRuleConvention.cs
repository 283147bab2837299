/*
 * Builds the rule that sends events from the WellKnown.DetailedFindings logger, at every level, to
 * DetailedFindings.log as one JSON object per event. Writing goes through an asynchronous file
 * target that archives at 10MB and keeps ten archives.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;


namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// Convention for detailed findings logging.
    /// </summary>
    public class DetailedFindingsRuleConvention : ILoggerRuleConvention
    {
        public NLog.Config.LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables)
        {
            var logDirectory = variables["telrarioLogDirectory"].FixedText;

            // Holds the directory plus base name; a directory "logs" gives "logs/DetailedFindings"
            // (with the platform separator), and both the live and archive names are built from
            // it.
            var logFileSuffix = Path.Combine(logDirectory, $"DetailedFindings");
            var fileName = $"{logFileSuffix}.log";
            var archiveFileName = logFileSuffix + ".{#}.log";

            // Timestamp, pid, tid and correlationId are JSON-encoded strings, with the id
            // right-padded to eight characters. With encode: false, the message goes into finding
            // unescaped, so the line is valid JSON only if the message is itself a JSON value.
            var fileTarget = new FileTarget()
            {
                FileName = fileName,
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = 10 * 1024 * 1024, // 10MB
                ArchiveFileName = archiveFileName,
                KeepFileOpen = false,
                ConcurrentWrites = true,
                OpenFileCacheTimeout = 30,
                EnableFileDelete = true,
                MaxArchiveFiles = 10,
                Header = null,
                Footer = null,
                WriteBom = false,
                Layout = new JsonLayout()
                {
                    Attributes =
                    {
                        new JsonAttribute("timestamp", "${longdate}"),
                        new JsonAttribute("pid", "${processid}"),
                        new JsonAttribute("tid", "${threadid}"),
                        new JsonAttribute("correlationId", "${telrario-correlation-id:padding=-8}"),
                        new JsonAttribute("finding", new SimpleLayout("${message}"), encode: false)
                    }
                }
            };

            // The logic here is to not hold up the application any more than we have to.
            var asyncFileTarget = new AsyncTargetWrapper()
            {
                WrappedTarget = fileTarget,
                TimeToSleepBetweenBatches = 1,
            };

            // Final keeps these events out of the catch-all global rule, which comes later in
            // NLogManager's list.
            var rule = new LoggingRule()
            {
                LoggerNamePattern = "WellKnown.DetailedFindings",
                Targets = { asyncFileTarget },
                Final = true,
            };
            // Trace through Fatal is enabled, so only the global threshold set by NLogManager
            // limits which levels are written.
            rule.EnableLoggingForLevels(NLog.LogLevel.Trace, NLog.LogLevel.Fatal);

            return rule;
        }
    }
}
