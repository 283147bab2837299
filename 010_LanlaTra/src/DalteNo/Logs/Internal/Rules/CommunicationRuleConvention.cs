/*
 * Builds the rule that routes only the communication logger's events to their own UTF-8 file,
 * written asynchronously with size-based archiving, and stops those events from reaching any later
 * rule.
 */
using System.IO;
using System.Text;
using DalteNo.Logs.Internal.Targets;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace DalteNo.Logs.Internal.Rules
{
    public class CommunicationRuleConvention : ILoggerRuleConvention
    {

        public LoggingRule CreateRule(LoggingSettings settings)
        {
            var type = LoggingType.Communication;
            // FixedText gives the directory as literal text only when it contains no layout
            // renderers.
            var logDirectory = new SimpleLayout(settings.LogDirectory).FixedText;
            var fileName = Path.Combine(logDirectory,
                                        settings.LogFileNameFormatter.FormatLogFile(type,
                                                                                    settings.LogSource,
                                                                                    settings.StartupTime,
                                                                                    true));
            var archiveFileName = Path.Combine(logDirectory,
                                               settings.LogFileNameFormatter.FormatArchiveFile(type,
                                                                                  settings.LogSource,
                                                                                  settings.StartupTime,
                                                                                  settings.ArchivedFileCount,
                                                                                  true));
            // ArchiveAboveSize is set only when archives are kept: FileRollSizeMb 10 gives 10 ×
            // 1024 × 1024 = 10485760 bytes, while an ArchivedFileCount of 0 gives -1, which turns
            // size archiving off; the Layout writes just the message text, with no timestamp or
            // level.
            var fileTarget = new FileTarget
            {
                FileName = fileName,
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = settings.ArchivedFileCount > 0
                    ? settings.FileRollSizeMb * 1024 * 1024
                    : -1,
                ArchiveFileName = archiveFileName,
                KeepFileOpen = false,
                ConcurrentWrites = false,
                OpenFileCacheTimeout = 30,
                EnableFileDelete = true,
                MaxArchiveFiles = settings.ArchivedFileCount,
                WriteBom = false,
                Footer = "${longdate} File closed.",
                Layout = "${message}"
            };
            // Events are queued and handed to the file target in batches on a background thread,
            // with a 1 ms pause between batches.
            var target = new AsyncTargetWrapper
            {
                WrappedTarget = fileTarget,
                TimeToSleepBetweenBatches = 1
            };

            // The pattern has no wildcard, so it matches only the logger named exactly
            // WellKnown.Communication; Final keeps these events from reaching later rules such as
            // the catch-all ones.
            var rule = new LoggingRule("WellKnown.Communication", target)
            {
                Final = true
            };

            rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
            return rule;
        }
    }
}
