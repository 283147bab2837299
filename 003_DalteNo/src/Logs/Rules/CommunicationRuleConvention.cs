/*
 * Builds the NLog rule that sends events from the logger named WellKnown.Communication, at every
 * level, to Communication.log in the log directory through an asynchronous file target.
 * NLogManager creates it as one of its rule conventions.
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
    public class CommunicationRuleConvention : ILoggerRuleConvention
    {
        public NLog.Config.LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables)
        {
            // Throws KeyNotFoundException if telrarioLogDirectory is absent; NLogManager sets that
            // variable before it asks conventions for rules.
            var logDirectory = variables["telrarioLogDirectory"].FixedText;

            var fileName = Path.Combine(logDirectory, $"Communication.log");
            // Past 10MB the file is archived under this name, with a sequence number in place of
            // {#}, and at most 10 archives are kept.
            var archiveFileName = Path.Combine(logDirectory, "Communication.{#}.log");

            var fileTarget = new FileTarget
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
                Footer = "${longdate}\tALWAYS\t${processid}:${threadid:padding=-4}\t        \tFile closed.",
                WriteBom = false,
                Layout = "${longdate}\t${level:uppercase=true}\t${processid}:${threadid:padding=-4}\t${telrario-correlation-id:padding=-8}\t${message}",
            };

            // Events are written in background batches, so loggers do not wait on file IO.
            var asyncFileTarget = new AsyncTargetWrapper
            {
                WrappedTarget = fileTarget,
                TimeToSleepBetweenBatches = 1,
            };

            // Final stops matching events from also reaching later rules, such as the catch-all
            // global rule that NLogManager adds after this one.
            var rule = new LoggingRule
            {
                LoggerNamePattern = "WellKnown.Communication",
                Targets = { asyncFileTarget },
                Final = true,
            };
            rule.EnableLoggingForLevels(NLog.LogLevel.Trace, NLog.LogLevel.Fatal);

            return rule;
        }
    }
}
