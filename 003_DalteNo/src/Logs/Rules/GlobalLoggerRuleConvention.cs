/*
 * Builds the catch-all rule that sends events from any logger, at every level, to a per-run file.
 * The file name comes from the log source and the suffix that NLogManager derives from process id
 * and startup time. Lines are tab-separated and written through an asynchronous file target.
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
    /// Convention for the global Assess AppSec logger.
    /// </summary>
    public class GlobalLoggerRuleConvention : ILoggerRuleConvention
    {
        public LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables)
        {
            var fileSuffix = variables["telrarioLogFileSuffix"].FixedText;
            var logSource = variables["telrarioLogSource"].FixedText;
            var logDirectory = variables["telrarioLogDirectory"].FixedText;

            // The timestamp part of the suffix (yyyy_MM_dd_HHmmssfff, 20 characters) plus
            // "_00000.log" (10 characters) makes the 30-character ending that LogMaintenanceUtil
            // strips to group files by source and process.
            var logFileSuffix = Path.Combine(logDirectory, $"{logSource}_{fileSuffix}");

            var fileName = logFileSuffix + "_00000.log";
            // Archives replace {#####} with a five-digit number, so they keep the same fixed-width
            // ending as the live file.
            var archiveFileName = logFileSuffix + "_{#####}.log";

            // The level column shows the levelNameOverride event property when it is set, or the
            // uppercase level otherwise. Newlines in messages are replaced so each event stays on
            // one line, and exceptions are appended in their ToString form.
            var fileTarget = new FileTarget
            {
                FileName = fileName,
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = 100 * 1024 * 1024, // 100MB
                ArchiveFileName = archiveFileName,
                KeepFileOpen = false,
                ConcurrentWrites = false,
                OpenFileCacheTimeout = 30,
                EnableFileDelete = true,
                MaxArchiveFiles = 10,
                Header = null,
                Footer = "${longdate}\tALWAYS\t" +
                         "${processid}:" +
                         "${threadid:padding=-4}\t" +
                         "        \t" +
                         "Logger" +
                         "\t" +
                         "File closed.",
                WriteBom = false,
                Layout = "${longdate}\t" +
                         "${event-properties:item=levelNameOverride:whenEmpty=${level:uppercase=true}}\t" +
                         "${processid}:${threadid:padding=-4}\t" +
                         "${telrario-correlation-id:padding=-8}\t" +
                         "${logger}" +
                         "\t" +
                         "${replace-newlines:replacement=\\\\r\\\\n:${message}}" +
                         "${onexception:inner= Exception\\:${exception:format=ToString}}",
            };

            var asyncFileTarget = new AsyncTargetWrapper
            {
                WrappedTarget = fileTarget,
                TimeToSleepBetweenBatches = 1,
            };

            // Pattern '*' matches every logger; events from the two WellKnown loggers never get
            // here, because their Final rules come first in NLogManager's list.
            var rule = new LoggingRule
            {
                LoggerNamePattern = "*",
                Targets = { asyncFileTarget },
            };
            // Trace through Fatal is enabled; the real cutoff is the LogFactory global threshold.
            rule.EnableLoggingForLevels(NLog.LogLevel.Trace, NLog.LogLevel.Fatal);

            return rule;
        }
    }
}
