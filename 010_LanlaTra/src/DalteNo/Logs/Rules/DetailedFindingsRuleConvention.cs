/*
 * Builds an NLog rule that writes events of the "WellKnown.DetailedFindings" logger as one JSON
 * object per event to a size-rolled UTF-8 file, through an asynchronous wrapper. The file naming,
 * rolling, buffering and level settings match the communication rule. Only the file name part and
 * the layout differ.
 */
using System.Collections.Generic;
using System.IO;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog.Config;
using static NLog.LogLevel;
using System.Text;

namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// Creates a logging rule that writes detailed findings as JSON to a rolling log file.
    /// The finding message is written without JSON encoding.
    /// </summary>
    public class DetailedFindingsRuleConvention : ILoggerRuleConvention
    {
        public LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables)
        {
            string suffix = variables["telrarioLogFileSuffix"].FixedText;
            string source = variables["telrarioLogSource"].FixedText;

            // For example, directory "logs", source "Web" and suffix "01" give
            // logs\Web_01_Findings.log, archived as logs\Web_01_Findings.1.log and upward.
            string fileName = Path.Combine(variables["telrarioLogDirectory"].FixedText, $"{source}_{suffix}_Findings");

            string pattern = $"{fileName}.log";
            string archivePattern = $"{fileName}.{{#}}.log";

            // The finding attribute uses this layout with encoding turned off, so the message is
            // inserted raw. Each message must already be valid JSON text, or the written record
            // will not parse as JSON.
            Layout dontEscapeLayout = new SimpleLayout("${message}");

            // Every other attribute is JSON-encoded as a string. correlationId keeps the
            // 8-character right padding used in the text log.
            var jsonLayout = new JsonLayout
            {
                Attributes =
                {
                    new JsonAttribute("timestamp", "${longdate}"),
                    new JsonAttribute("pid", "${processid}"),
                    new JsonAttribute("tid", "${telrario-thread-id}"),
                    new JsonAttribute("correlationId", "${telrario-correlation-id:padding=-8}"),
                    new JsonAttribute("finding", dontEscapeLayout, false),
                }
            };

            // The file rolls over above 10 MiB and keeps at most 10 archives. No footer is set, so
            // nothing is appended when the file closes.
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
                Layout = jsonLayout,
            };

            // Events are queued and written on a background thread with a 1 ms pause between
            // batches.
            var asyncWrapper = new AsyncTargetWrapper
            {
                WrappedTarget = fileTarget,
                TimeToSleepBetweenBatches = 1
            };

            // Final keeps matched findings out of later rules, and Trace through Fatal enables
            // every level.
            LoggingRule rule = new LoggingRule("WellKnown.DetailedFindings", asyncWrapper) { Final = true };
            rule.EnableLoggingForLevels(Trace, Fatal);

            return rule;
        }
    }
}
