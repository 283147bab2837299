/*
 * Builds an NLog rule that writes events from the "WellKnown.DetailedFindings" logger to a
 * rotating UTF-8 file, one JSON object per event. Three dictionary entries (source, suffix,
 * directory) form the file's base path. A file target holds the rotation and layout settings, an
 * asynchronous wrapper queues writes to it, and the rule routes every level from Trace to Fatal
 * there.
 */
namespace DalteNo.Logs.Rules
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using global::NLog.Config;
    using global::NLog.Layouts;
    using global::NLog.Targets;
    using global::NLog.Targets.Wrappers;

    /// <summary>A logger rule convention for detailed findings.</summary>
    public class DetailedFindingsRuleConvention : ILoggerRuleConvention
    {
        /// <summary>Creates the logging rule.</summary>
        /// <param name="variables">The variables.</param>
        public LoggingRule CreateRule(IReadOnlyDictionary<string, global::NLog.Layouts.SimpleLayout> variables)
        {
            // Each of the three keys must be present, or the indexer throws KeyNotFoundException.
            var logSource = variables["telrarioLogSource"].FixedText;

            var logFileSuffix = variables["telrarioLogFileSuffix"].FixedText;

            var logFileDirectory = variables["telrarioLogDirectory"].FixedText;

            // Example: directory "logs", source "App" and suffix "01" give "logs/App_01_Findings",
            // with the platform's path separator.
            var logFile1 = Path.Combine(logFileDirectory, $"{logSource}_{logFileSuffix}_Findings");

            var logFileName = logFile1 + ".log";

            // NLog replaces {#} with the archive number, giving App_01_Findings.1.log and so on.
            var logFileArchiveName = logFile1 + ".{#}.log";

            // Archives past 10 MiB (10,485,760 bytes), keeping at most 10. The finding attribute
            // is not encoded, so the message is inserted as raw JSON and must itself be valid
            // JSON.
            var target = new FileTarget
            {
                // primory log file name
                FileName = logFileName,

                // explicit logfile encoding
                Encoding = Encoding.UTF8,

                // enable log file rotation
                ArchiveAboveSize = 10L * 1024 * 1024,
                ArchiveFileName = logFileArchiveName,
                KeepFileOpen = false,
                ConcurrentWrites = false,
                OpenFileCacheTimeout = 30,

                // enable log file deletion
                EnableFileDelete = true,
                MaxArchiveFiles = 10,

                // do not write BOM
                WriteBom = false,

                // Format as JSON
                Layout = new JsonLayout
                {
                    Attributes = {
                        new JsonAttribute("timestamp", "${longdate}"),
                        new JsonAttribute("pid", "${processid}"),
                        new JsonAttribute("tid", "${telrario-thread-id}"),
                        new JsonAttribute("correlationId", "${telrario-correlation-id:padding=-8}"),
                        new JsonAttribute("finding", new SimpleLayout("${message}"), false)
                    }
                }
            };

            var asyncTarget = new AsyncTargetWrapper
            {
                WrappedTarget = target,
                TimeToSleepBetweenBatches = 1
            };

            // Final stops matching events from reaching later rules.
            var rule = new LoggingRule("WellKnown.DetailedFindings", asyncTarget) 
            { 
                Final = true 
            };
            
            rule.EnableLoggingForLevels(global::NLog.LogLevel.Trace, global::NLog.LogLevel.Fatal);

            return rule;
        }
    }
}
