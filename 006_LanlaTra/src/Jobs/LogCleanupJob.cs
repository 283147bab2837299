using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Utilities;
using NLog;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Jobs
{
    /// <summary>
    /// This cleans up logs that were orphaned due to a previous native agent crash
    /// </summary>
    public class LogCleanupJob : IBackgroundJob
    {
        /// <summary>
        /// This matches file names produced by the native agent, which contain the pid of the writing process.
        /// </summary>
        private const string LogFilePattern = "^(?:Module|Profiler)_.*_(?'pid'\\d{1,})_\\d{4}_\\d{2}_\\d{2}_\\d{6,9}_\\d{5}.log$";

        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IFileWrap _fileWrap;
        private readonly IClockWrap _clockWrap;
        private readonly IProcessWrap _process;
        /// <summary>
        /// Maximum age in milliseconds, so 86400000 means one day.
        /// </summary>
        private readonly int _maxLogFileAge;
        private readonly bool _runningWithService;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(LogCleanupJob));

        /// <summary>
        /// How often the log directory is checked for old logs.
        /// We should never start a process and have logs with PID collisions.
        /// If this were set low enough, there is a race condition where the node could be trying
        /// open the pid of the log it is deleting. As such, we chose polling less.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromDays(1);

        public string Name { get; } = nameof(LogCleanupJob);

        public LogCleanupJob(IConfiguration configuration, ITelrarioDirectoryProvider directoryProvider, IFileWrap fileWrap, IClockWrap clockWrap, IProcessWrap process, IRuntimeUtil runtimeUtil)
        {
            _directoryProvider = directoryProvider;
            _fileWrap = fileWrap;
            _clockWrap = clockWrap;
            _process = process;
            _maxLogFileAge = configuration.GetIntValue("agent.dotnet.log_cleanup_maximum_age_ms");
            _runningWithService = runtimeUtil.IsRunningWithService();
        }

        /// <summary>
        /// Cleans up the logs
        /// </summary>
        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_runningWithService)
            {
                Logger.Debug(() => "Detected executing with service, logging cleanup will not be preformed locally.");
                // Stops this job from being scheduled again for the process lifetime.
                jobContext.SuppressFurtherExecution();
                return Task.CompletedTask;
            }

            if (!_fileWrap.DirectoryExists(_directoryProvider.LogDirectory))
            {
                return Task.CompletedTask;
            }

            // PIDs are loaded once per run into a dictionary for constant-time lookup. A process
            // that starts later in the run is not in it.
            var runningProcessIds = _process.GetRunningProcessIds().ToDictionary(id => id, _ => true);

            var maxAge = TimeSpan.FromMilliseconds(_maxLogFileAge);
            var logFiles = _fileWrap.GetFiles(_directoryProvider.LogDirectory, "*.log");

            Logger.Debug(() => $"Considering {logFiles.Length} files for logs older then '{maxAge:%d}d {maxAge:%h}h {maxAge:%m}m {maxAge:%s}s {maxAge:%fff}ms'.");

            foreach (var logFile in logFiles)
            {
                // Placed outside the per-file try, so cancellation ends the run instead of being
                // logged as a per-file failure.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var fileName = _fileWrap.GetFilename(logFile);

                    // The goal here is to prevent us from deleting logs that belong to alive processes
                    // Filenames contain the log pid which allows us to do this
                    // We want to avoid deleting orphaned logs from a process without cleaning up a custom file name of an active agent.
                    var match = Regex.Match(fileName, LogFilePattern);
                    // Files whose names don't match the pattern are never deleted, whatever their
                    // age.
                    if (match.Success)
                    {
                        var fileAge = _clockWrap.Now() - _fileWrap.GetLastWriteTime(logFile);
                        if (fileAge >= maxAge)
                        {
                            // The pid is the numeric segment just before the timestamp groups,
                            // because the leading ".*" is greedy.
                            var pidGroup = match.Groups["pid"];
                            if (pidGroup != null
                                && int.TryParse(pidGroup.Value, out var pid)
                                && !runningProcessIds.ContainsKey(pid)) // Protect process exclusivity
                            {
                                try
                                {
                                    _fileWrap.Delete(logFile);
                                    Logger.Info(() => $"Deleted old log '{fileName}' (pid: {pid}, last write {fileAge} ago).");
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    Logger.Warn($"UnauthorizedAccessException encountered when attempting to delete log file: {logFile}");
                                }
                                catch (System.IO.IOException ex) when (ex.HResult == -2147024864) // file locked by another process (expected race condition between agent 1...N)
                                {
                                    Logger.Warn($"Unable to delete '{Log.Mask(logFile, "logFileName")}' - file is locked.");
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warn(ex, $"Unable to delete '{Log.Mask(logFile, "logFileName")}'.");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e, () => $"Handled exception while processing '{Log.Mask(logFile, "logFileName")}' for clean-up.");
                }
            }

            return Task.CompletedTask;
        }
    }
}
