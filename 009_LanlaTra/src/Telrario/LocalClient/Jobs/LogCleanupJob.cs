/*
 * Deletes stale Module_ or Profiler_ log files whose embedded process id no longer matches a
 * running process. The constructor reads the age limit from configuration and decides from the
 * runtime flags whether the job does anything at all. Process lists the log directory once per run
 * and takes one snapshot of running process ids. It then drops each file that fails the name
 * pattern, the age limit or the pid parse, or whose pid is still running, and deletes the rest.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.LocalClient.Jobs
{
    /// <summary>
    /// Deletes child runtime log files that should exist as separate runtimes under a different process.
    /// </summary>
    /// <seealso cref="DalteNo.Processing.IBackgroundJob" />
    public class LogCleanupJob : IBackgroundJob
    {
        /// <summary>
        /// Scheduling period: the job is meant to run once a day unless OneTime is set.
        /// </summary>
        private readonly TimeSpan interval = TimeSpan.FromDays(1);
        private readonly string name = "LogCleanupJob";
        private readonly ITelrarioDirectoryProvider directoryProvider;
        private readonly IFile fileSystem;
        private readonly IDateTime dateTime;
        private readonly IProcess process;
        private readonly int maximumAgeMs;
        private readonly bool isNetCore;

        public TimeSpan Interval => interval;
        public bool OneTime => shouldRunOnce;
        public string Name => name;

        private static readonly ILogger logger = Common.Logs.NLogManager.CreateLogger("LogCleanupJob");
        /// <summary>
        /// Only names shaped as prefix, anything, pid, then groups of four, two, two, six to nine
        /// and five digits, ending in log, match; the pid group feeds the running-process check.
        /// </summary>
        private static readonly string pidPattern = @"^(?:Module|Profiler)_.*_(?'pid'\d{1,})_\d{4}_\d{2}_\d{2}_\d{6,9}_\d{5}.log$";
        private readonly bool shouldRunOnce;

        public LogCleanupJob(IConfiguration configuration, ITelrarioDirectoryProvider directoryProvider, IFile fileSystem, IDateTime dateTime, IProcess process, IRuntimeUtil runtimeUtil)
        {
            this.directoryProvider = directoryProvider;
            this.fileSystem = fileSystem;
            this.dateTime = dateTime;
            this.process = process;
            // The limit is an int of milliseconds, so the largest value it can hold is about 24.8
            // days.
            this.maximumAgeMs = configuration.GetIntValue("agent.dotnet.log_cleanup_maximum_age_ms");
            // True only for a non-NetCore, non-Azure, IIS-only runtime; in that case the job runs
            // once and deletes nothing.
            this.isNetCore = !runtimeUtil.NetCore && !runtimeUtil.AzureEnvironment && runtimeUtil.IisOnly;

            shouldRunOnce = isNetCore;
        }

        public Task Process(CancellationToken cancellationToken)
        {
            if (isNetCore)
            {
                logger.Debug("Detected executing with service, logging cleanup will not be preformed locally.");
                return Task.CompletedTask;
            }

            if (!fileSystem.DirectoryExists(directoryProvider.LogDirectory))
            {
                return Task.CompletedTask;
            }

            var files = fileSystem.GetFiles(directoryProvider.LogDirectory, "*.log");
            // Process ids are captured once before the loop, so a process started during the run
            // counts as not running.
            var processLookup = process.GetProcesses().ToDictionary(i => i.Id, i => i);
            var maximumAge = TimeSpan.FromMilliseconds(maximumAgeMs);

            logger.Debug("Max file age: {0:%d}d {0:%h}h {0:%m}m {0:%s}s {0:%fff}ms", maximumAge);

            foreach (var file in files)
            {
                try
                {
                    var filename = fileSystem.GetFilename(file);
                    var match = Regex.Match(filename, pidPattern);
                    if (!match.Success)
                    {
                        continue;
                    }

                    // Example: with a limit of 86400000 ms (one day), a file last written two
                    // hours ago is kept.
                    var age = dateTime.Now - fileSystem.GetLastWriteTime(file);
                    if (age < maximumAge)
                    {
                        continue;
                    }

                    var pidGroup = match.Groups["pid"];
                    // Pids too large for an int fail TryParse, so the file is kept.
                    if (pidGroup == null || !int.TryParse(pidGroup.Value, out var pid))
                    {
                        continue;
                    }

                    if (processLookup.ContainsKey(pid))
                    {
                        continue;
                    }

                    // A failed delete is logged and the loop moves on to the next file.
                    try
                    {
                        fileSystem.Delete(file);
                        logger.Info(() => $"Deleted '{filename}' (pid: {pid}, last write {age} ago).");
                    }
                    catch (Exception e)
                    {
                        logger.Warn(e, $"Unable to delete '{file}'.");
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(e, $"Handled exception while processing '{file}' for clean-up.");
                }
            }

            return Task.CompletedTask;
        }
    }
}
