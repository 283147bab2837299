/*
 * Runs log cleanup as a background job whose reported interval is one day. Off Windows it cleans
 * up directly; on Windows it first tries to take the log cleanup mutex and skips the run if
 * another process holds it. Cleanup reads grouped log metadata and asks an age decider and a
 * rollover decider which files in each group to remove. It merges their answers without repeating
 * a file the age decider already picked, then hands each chosen file to DeleteLog. Cancellation is
 * checked before each group and before each deletion, so a cancelled run can stop partway through
 * its deletions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Logs.Metadata;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Logs.Upkeep;
using NLog;

namespace LanlaTra.Logs;

public partial class LogCleanupJob : IBackgroundJob
{
    #region Constructor

    public LogCleanupJob(
        ITelrarioDirectoryProvider directoryProvider,
        IFileWrap fileWrap,
        ILogMetadataProvider logMetadataProvider,
        IAgeDeciderFactory ageDeciderFactory,
        INativeRolloverDeciderFactory rolloverDeciderFactory,
        IStopwatchWrapFactory stopwatchWrapFactory,
        IRuntimeUtil runtimeUtil,
        ILogCleanupMutex logCleanupMutex)
    {
        _directoryProvider = directoryProvider;
        _fileWrap = fileWrap;
        _logMetadataProvider = logMetadataProvider;
        _ageDeciderFactory = ageDeciderFactory;
        _rolloverDeciderFactory = rolloverDeciderFactory;
        _stopwatchWrapFactory = stopwatchWrapFactory;
        _runtimeUtil = runtimeUtil;
        _logCleanupMutex = logCleanupMutex;
    }

    #endregion

    #region IBackgroundJob Members

    public string Name => nameof(LogCleanupJob);
    public TimeSpan Interval { get; } = TimeSpan.FromDays(1);

    public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
    {
        // Off Windows no mutex is taken, so the cleanup runs without any cross-process
        // coordination.
        if (!_runtimeUtil.OsWindows)
        {
            CleanUpLogFiles(cancellationToken);

            return Task.CompletedTask;
        }

        //Only one process can be cleaning up the logs. If there are multiple processes, this is handled by a mutex in LogCleanupMutex
        if (_logCleanupMutex.TryAcquire(out var mutexReleaser))
        {
            // Disposing the releaser frees the mutex even when cleanup throws, including the
            // OperationCanceledException raised on cancellation.
            using (mutexReleaser)
            {
                CleanUpLogFiles(cancellationToken);
            }
        }
        else
        {
            Logger.Info("Skipping log file cleanup because another process is currently performing it.");
        }

        return Task.CompletedTask;
    }

    #endregion

    #region Core Methods

    private void CleanUpLogFiles(CancellationToken cancellationToken)
    {
        if (!_fileWrap.DirectoryExists(_directoryProvider.LogDirectory))
        {
            // Haven't logged to disk yet, so nothing to clean up.
            return;
        }

        // first, read all log metadata from files; set up deciders; set up candidate lists
        var logGroups = _logMetadataProvider.GetLogMetadata(_directoryProvider.LogDirectory, cancellationToken);
        // Collects files chosen across all groups; nothing is deleted until every group has been
        // decided.
        var doomed = new List<ILogMetadata>();

        Logger.Trace($"There are {logGroups.Count} Groups, containing {logGroups.Sum(g => g.LogMetadata.Count)} items in total");

        // STEP 1: walk through all the log groups, deciding what to do with each file.
        var ageDecider = _ageDeciderFactory.Create();
        // Both deciders are created once per run and reused for every group.
        var rollDecider = _rolloverDeciderFactory.Create();
        // The stopwatch starts after metadata has been read, so the logged duration covers
        // deciding and deleting only.
        var stopwatch = _stopwatchWrapFactory.StartNew();
        foreach (var logGroup in logGroups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var messageLogMetadata = ageDecider.DecideFate(logGroup);

            var rollOverLogMetadata = new List<ILogMetadata>();
            // Example: if the age decider picks A and B and the rollover decider picks B and C,
            // only C is added here, so doomed receives A, B, C once each, judged by the metadata's
            // equality.
            foreach (var logMetadata in rollDecider.DecideFate(logGroup))
            {
                // skip files the age decider already chose
                if (!messageLogMetadata.Contains(logMetadata))
                {
                    rollOverLogMetadata.Add(logMetadata);
                }
            }

            // both decision sets in candidate list
            doomed.AddRange(messageLogMetadata);
            doomed.AddRange(rollOverLogMetadata);
        }

        // STEP 2: process the doomed files;
        foreach (var logMetadata in doomed)
        {
            // A cancellation here leaves the remaining chosen files undeleted; they are chosen
            // again on a later run.
            cancellationToken.ThrowIfCancellationRequested();
            DeleteLog(logMetadata);
        }

        // Done
        Logger.Trace($"Took {stopwatch.Elapsed} to process and delete {doomed.Count} log files");
    }

    #endregion

    #region Fields

    private readonly ITelrarioDirectoryProvider _directoryProvider;
    private readonly IFileWrap _fileWrap;
    private readonly ILogMetadataProvider _logMetadataProvider;
    private readonly IAgeDeciderFactory _ageDeciderFactory;
    private readonly INativeRolloverDeciderFactory _rolloverDeciderFactory;
    private readonly IStopwatchWrapFactory _stopwatchWrapFactory;
    private readonly IRuntimeUtil _runtimeUtil;
    private readonly  ILogCleanupMutex _logCleanupMutex;
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(LogCleanupJob));

    #endregion

}
