namespace DalteNo.Logs.Rules
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using global::NLog.Config;
    using global::NLog.Targets;
    using global::NLog.Targets.Wrappers;

    /// <summary>A logger rule convention for logging communication events.</summary>
    public class CommunicationRuleConvention : ILoggerRuleConvention
    {
        /// <summary>Creates the logging rule.</summary>
        /// <param name="variables">The variables.</param>
        public LoggingRule CreateRule(IReadOnlyDictionary<string, global::NLog.Layouts.SimpleLayout> variables)
        {
            // Each of the three variables must be present, or the indexer throws. FixedText is
            // null when a variable holds layout renderers rather than plain text.
            var logSource = variables["telrarioLogSource"].FixedText;

            var logFileSuffix = variables["telrarioLogFileSuffix"].FixedText;

            var logFileDirectory = variables["telrarioLogDirectory"].FixedText;

            // With directory D, source S and suffix F, this gives D\S_F_Communication.log, and
            // archives are numbered into D\S_F_Communication.{#}.log.
            var logFile1 = Path.Combine(logFileDirectory, $"{logSource}_{logFileSuffix}_Communication");

            var logFileName = logFile1 + ".log";

            var logFileArchiveName = logFile1 + ".{#}.log";

            // The file rotates past 10 × 1024 × 1024 = 10,485,760 bytes, and at most ten archives
            // are kept. The footer uses the same tab-separated columns as the layout so that
            // closing lines align.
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

                // limit the number of spaces between threadname and the rest
                Footer = "${longdate}\tALWAYS\t${processid}:${telrario-thread-id:padding=-4}\t        \tFile closed.",

                // limit the number of spaces between threadname and the rest
                Layout = "${longdate}\t${level:uppercase=true:padding=-6}\t${processid}:${telrario-thread-id:padding=-4}\t${telrario-correlation-id:padding=-8}\t${message}"
            };

            // Writes are queued and flushed in batches, with a 1 ms pause between batches.
            var asyncTarget = new AsyncTargetWrapper
            {
                WrappedTarget = target,
                TimeToSleepBetweenBatches = 1
            };

            // Final stops the remaining rules from also handling events from this logger name.
            var rule = new LoggingRule("WellKnown.Communication", asyncTarget) 
            { 
                Final = true 
            };
            
            // Every level from Trace to Fatal is written.
            rule.EnableLoggingForLevels(global::NLog.LogLevel.Trace, global::NLog.LogLevel.Fatal);

            return rule;
        }
    }
}
