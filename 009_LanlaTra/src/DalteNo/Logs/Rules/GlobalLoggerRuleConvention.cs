using System.Collections.Generic;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using LogManager = NLog.LogManager;

namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// The catch-all logger rule.  Everything matches this rule and logs to the normal Telrario log file,
    /// Except for the Telrario namespaces that invoke other rules.
    /// </summary>
    public class GlobalLoggerRuleConvention : ILoggerRuleConvention
    {
        /// <inheritdoc />
        public LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables)
        {
            // All three variables must be present; each is read as fixed text and a missing key
            // throws.
            var logFilename = variables["telrarioLogFileSuffix"].FixedText;

            // If anything else changes these variables, then this will need to be updated
            var logDefault = Path.Combine(variables["telrarioLogDirectory"].FixedText, variables["telrarioLogSource"].FixedText + "_" + logFilename);

            // With source "Agent" and suffix "main" the live file is Agent_main_00000.log and
            // archives are Agent_main_00001.log onward, five digits wide.
            var fileName = logDefault + "_00000.log";
            var archiveFileName = logDefault + "_{#####}.log";

            FileTarget fileTarget = new FileTarget
            {
                FileName = fileName,
                Encoding = System.Text.Encoding.UTF8,
                ArchiveAboveSize = 104857600, /*100MB*/
                ArchiveFileName = archiveFileName,
                KeepFileOpen = false,
                ConcurrentWrites = false,
                OpenFileCacheTimeout = 30,
                EnableFileDelete = true,
                MaxArchiveFiles = 10,
                WriteBom = false,
                Footer = "${longdate}\tALWAYS\t${processid}:${threadid:padding=-4}\tLogger\tFile closed.",
                Layout = "${longdate}\t${event-properties:item=levelNameOverride:whenEmpty=${level:uppercase=true}}\t${processid}:${threadid:padding=-4}\t${logger}\t${replace-newlines:replacement=\\\\r\\\\n:${message}}${onexception:inner= Exception\\:${exception:format=ToString}}"
            };

            // Wrap the target with an AsyncTargetWrapper, so logging is asynchronous
            AsyncTargetWrapper wrapper = new AsyncTargetWrapper { WrappedTarget = fileTarget, TimeToSleepBetweenBatches = 1 };

            // "*" matches every logger; only rules marked Final that match first keep events out
            // of this file.
            var rule = new LoggingRule("*", wrapper);
            rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);

            return rule;
        }
    }
}
