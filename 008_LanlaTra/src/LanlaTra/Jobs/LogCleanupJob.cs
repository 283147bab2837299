/*
 * Background job that runs once a day to remove log files from the log directory. It gathers log
 * metadata in groups and asks the age decider and the rollover decider which entries in each group
 * to discard. It merges both choices into one list and then deletes the entries one by one.
 * Nothing happens when the log directory does not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Logs.Metadata;
using LanlaTra.Logs.Shipping.Upload;
using LanlaTra.Logs.Upkeep;
using NLog;

namespace LanlaTra.Jobs
{
    public partial class LogCleanupJob : IBackgroundJob
    {
        public TimeSpan Interval { get; } = TimeSpan.FromDays(1);
        public string Name { get; } = nameof(LogCleanupJob);

        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IFileWrap _fileWrap;
        private readonly ILogMetadataProvider _logMetadataProvider;
        private readonly IAgeDecider _ageDecider;
        private readonly IRolloverDecider _rolloverDecider;

        private static readonly ILogger Logger = NLogManager.CreateLogger("LogCleanupJob");

        public LogCleanupJob(ITelrarioDirectoryProvider directoryProvider, IFileWrap fileWrap,
            ILogMetadataProvider logMetadataProvider, IAgeDecider ageDecider, IRolloverDecider rolloverDecider)
        {
            _directoryProvider = directoryProvider;
            _fileWrap = fileWrap;
            _logMetadataProvider = logMetadataProvider;
            _ageDecider = ageDecider;
            _rolloverDecider = rolloverDecider;
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_fileWrap.DirectoryExists(_directoryProvider.LogDirectory))
                return Task.CompletedTask;

            //search logs
            var logGroups = _logMetadataProvider.GetLogMetadata(_directoryProvider.LogDirectory);

            var fatedLogs = new List<ILogMetadata>();
            foreach (var group in logGroups)
            {
                //age
                var ageFated = _ageDecider.DecideFate(group);
                // Entries the age decider already picked are filtered out, so a log is not queued
                // twice within a group. The filter runs lazily when AddRange enumerates it.
                var extraLogs = _rolloverDecider.DecideFate(group).Where(i => !ageFated.Contains(i));

                fatedLogs.AddRange(ageFated);//delete logs that are too old
                fatedLogs.AddRange(extraLogs);//delete extra/empty logs
            }

            //delete fated logs
            foreach (var logMetadata in fatedLogs)
            {
                // Cancellation is checked before each deletion, so a cancelled run stops partway
                // by throwing, and earlier deletions stay done.
                cancellationToken.ThrowIfCancellationRequested();

                DeleteLog(logMetadata);
            }

            // All work runs synchronously, so the returned task is already complete.
            return Task.CompletedTask;
        }
    }
}
