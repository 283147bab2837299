/*
 * Builds an NLog rule that sends every event from the "WellKnown.DetailedFindings" logger, at any
 * level, to its own size-archived JSON file through an asynchronous wrapper.
 */
using System.Collections.Generic;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using JsonLayout = NLog.Layouts.JsonLayout;
using Layout = NLog.Layouts.Layout;
using LogManager = NLog.LogManager;
using SimpleLayout = NLog.Layouts.SimpleLayout;

namespace DalteNo.Logs.Rules
{
    /// <summary>
    /// A logger rule to aggregate detailed findings.
    /// </summary>
    public class DetailedFindingsRuleConvention : ILoggerRuleConvention
    {
        /// <inheritdoc />
        public LoggingRule CreateRule(IReadOnlyDictionary<string, SimpleLayout> variables)
        {
            // The indexer throws KeyNotFoundException if "telrarioLogDirectory" is missing from
            // the variables.
            var logFile = Path.Combine(variables["telrarioLogDirectory"].FixedText, "DetailedFindings");
            var fileName = logFile + ".log";
            // NLog replaces {#} with the archive number, giving names like DetailedFindings.1.log.
            var archiveFileName = logFile + ".{#}.log";

            // With a 10 MB limit and ten archives kept, disk use stays near 110 MB. The finding is
            // written unencoded, so each message must already be valid JSON.
            var fileTarget = new FileTarget
            {
                FileName = fileName,
                Encoding = System.Text.Encoding.UTF8,
                ArchiveAboveSize = 10485760, /*10MB*/
                ArchiveFileName = archiveFileName,
                KeepFileOpen = false,
                ConcurrentWrites = true,
                OpenFileCacheTimeout = 30,
                EnableFileDelete = true,
                MaxArchiveFiles = 10,
                WriteBom = false,
                Layout = new JsonLayout()
                {
                    Attributes =
                    {
                        new JsonAttribute("timestamp", "${longdate}"),
                        new JsonAttribute("pid", "${processid}"),
                        new JsonAttribute("tid", "${threadid}"),
                        new JsonAttribute("finding", new SimpleLayout("${message}"), encode: false)
                    }
                }
            };
            AsyncTargetWrapper wrapper = new AsyncTargetWrapper { WrappedTarget = fileTarget, TimeToSleepBetweenBatches = 1 };
            // Final stops matched events here, so later rules such as the catch-all do not write
            // them again.
            var rule = new LoggingRule("WellKnown.DetailedFindings", wrapper) { Final = true };
            rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);

            return rule;
        }
    }
}
