/*
 * Background job, run once a day, that deletes log files from the provider's log directory.
 * Process asks the metadata provider for log groups, and the age decider and then the rollover
 * decider pick entries from each group. All picks go into one list, and only then is each entry
 * deleted through DeleteLog, so the deciders choose and never delete.
 */
namespace LanlaTra.Jobs;

using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Logs.Metadata;
using Logs.Upkeep;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public partial class LogCleanupJob : IBackgroundJob
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("LogCleanupJob");
    private readonly ITelrarioDirectoryProvider _directoryProvider;
    private readonly IFileWrap _fileWrap;
    private readonly ILogMetadataProvider _logMetadataProvider;
    private readonly IAgeDecider _ageDecider;
    private readonly IRolloverDecider _rolloverDecider;

    public System.TimeSpan Interval { get; } = System.TimeSpan.FromDays(1);
    public string Name { get; } = "LogCleanupJob";

    public LogCleanupJob(
        ITelrarioDirectoryProvider directoryProvider,
        IFileWrap fileWrap,
        ILogMetadataProvider logMetadataProvider,
        IAgeDecider ageDecider,
        IRolloverDecider rolloverDecider)
    {
        _directoryProvider = directoryProvider;
        _fileWrap = fileWrap;
        _logMetadataProvider = logMetadataProvider;
        _ageDecider = ageDecider;
        _rolloverDecider = rolloverDecider;
    }

    public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
    {
        // A missing log directory means there is nothing to clean, so the job ends at once with a
        // completed task.
        if (!_fileWrap.DirectoryExists(_directoryProvider.LogDirectory))
        {
            return Task.CompletedTask;
        }

        var logGroups = _logMetadataProvider.GetLogMetadata(_directoryProvider.LogDirectory);
        var fated = new List<ILogMetadata>();

        foreach (var logGroup in logGroups)
        {
            var ageFated = _ageDecider.DecideFate(logGroup);
            // Rollover picks that the age picks already contain are dropped so a file is not
            // queued twice within a group; repeats across groups are not removed.
            var rolloverFated = _rolloverDecider.DecideFate(logGroup).Where(i => !ageFated.Contains(i));
            fated.AddRange(ageFated);
            fated.AddRange(rolloverFated);
        }

        foreach (var logMetadata in fated)
        {
            // Cancellation is checked before each deletion, so an interrupted run keeps the
            // deletions already made and throws OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            DeleteLog(logMetadata);
        }

        return Task.CompletedTask;
    }
}
