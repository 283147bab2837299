/*
 * Builds an NLog rule that sends every level of the "WellKnown.Communication" logger to a
 * size-rolled, tab-separated UTF-8 text file through an asynchronous wrapper. CreateRule reads
 * three fixed-text entries from the variables map to name the file, then configures the file
 * target, wraps it, and returns the rule.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog.Config;
using DalteNo.Logs.Internal.Rules;
using static NLog.LogLevel;

namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// Creates a logging rule that writes communication messages to a rolling log file.
    /// </summary>
    public class CommunicationRuleConvention : ILoggerRuleConvention
    {
        public LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables)
        {
            // Each key must be present, or the dictionary indexer throws KeyNotFoundException.
            // FixedText yields text only when the layout holds no renderers.
            string suffix = variables["telrarioLogFileSuffix"].FixedText;
            string source = variables["telrarioLogSource"].FixedText;

            // For example, directory "logs", source "Web" and suffix "01" give
            // logs\Web_01_Communication on Windows.
            string fileName = Path.Combine(variables["telrarioLogDirectory"].FixedText, $"{source}_{suffix}_Communication");

            string pattern = $"{fileName}.log";
            // The doubled braces produce a literal {#}, which NLog replaces with the archive
            // number, as in Web_01_Communication.1.log.
            string archivePattern = $"{fileName}.{{#}}.log";

            // 10485760 bytes is 10 MiB (10 × 1024 × 1024), and past that the file rolls over,
            // keeping at most 10 archives. The footer writes a closing line in the same columns as
            // Layout when the file is closed.
            var fileTarget = new FileTarget
            {
                FileName = pattern,
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = 10485760L,
                ArchiveFileName = archivePattern,
                KeepFileOpen = false,
                ConcurrentWrites = false,
                OpenFileCacheTimeout = 30,
                EnableFileDelete = true,
                MaxArchiveFiles = 10,
                WriteBom = false,
                Footer = "${longdate}\tALWAYS\t${processid}:${telrario-thread-id:padding=-4}\t        \tFile closed.",
                Layout = "${longdate}\t${level:uppercase=true:padding=-6}\t${processid}:${telrario-thread-id:padding=-4}\t${telrario-correlation-id:padding=-8}\t${message}"
            };

            // The wrapper queues events and writes them on a background thread, pausing 1 ms
            // between batches, so logging callers do not wait on file I/O.
            var asyncWrapper = new AsyncTargetWrapper
            {
                WrappedTarget = fileTarget,
                TimeToSleepBetweenBatches = 1
            };

            // Final stops later rules from handling events this rule matched, and Trace through
            // Fatal covers every level.
            LoggingRule rule = new LoggingRule("WellKnown.Communication", asyncWrapper) { Final = true };
            rule.EnableLoggingForLevels(Trace, Fatal);

            return rule;
        }
    }
}
