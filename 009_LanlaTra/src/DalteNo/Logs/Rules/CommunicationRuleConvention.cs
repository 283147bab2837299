using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalteNo.Logs.Rules {
    public class CommunicationRuleConvention : ILoggerRuleConvention {
        public LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables) {
            var directory = variables["telrarioLogDirectory"].FixedText;
            var communicationLog = Path.Combine(directory, "Communication.log");
            // "{#}" is filled in with the archive number, e.g. Communication.1.log.
            var archivedLogs = Path.Combine(directory, "Communication.{#}.log");
            const int maxArchives = 10;
            // define the target (file) where we want to output logs to
            var communications = new FileTarget {
                FileName = communicationLog,
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = (1024 * 1024 * 10),
                ArchiveFileName = archivedLogs,
                KeepFileOpen = false,
                ConcurrentWrites = true,
                OpenFileCacheTimeout = 30,
                EnableFileDelete = true,
                MaxArchiveFiles = maxArchives,
                WriteBom = false,
                // Always write a log, to mark the end of the session.
                Footer = "${longdate}\tALWAYS\t${processid}:${threadid:padding=-4}\tFile closed.",
                // The three tab characters are to make every line have the same number of tab characters to simplify post processing.
                Layout = "${longdate}\t${level:uppercase=true}\t${processid}:${threadid:padding=-4}\t${message}"
            };
            // Writes happen on a background thread, so queued events may be lost if the process
            // ends suddenly.
            AsyncTargetWrapper wrapper = new AsyncTargetWrapper() {
                WrappedTarget = communications,
                TimeToSleepBetweenBatches = 1
            };
            // Final keeps communication events out of the rules listed after this one.
            var rule = new LoggingRule("WellKnown.Communication", wrapper) { Final = true };
            rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
            return rule;
        }
    }
}
