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
    /// Goes through and deletes extremely old log files and rotated log files to prevent the logging directory from being out of control
    /// </summary>
    public class LogCleanupJob : IBackgroundJob
    {
        /// <summary>
        /// Built directly instead of through the usual enumerator, which would loop back into
        /// logger initialization.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(LogCleanupJob));  // don't use enumerator, otherwise this becomes an infinite loop for logger initializing

        public bool OneTime { get; }

        public TimeSpan Interval { get; } = TimeSpan.FromDays(1); // once a day

        public string Name { get; } = nameof(LogCleanupJob);

        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IFile _fileSystem;
        private readonly IDateTime _dateTime;
        private readonly IProcess _process;
        private readonly int _maxLogFileAge;
        private readonly bool _runningWithService;

        /// <summary>
        /// Only Module or Profiler logs that carry a pid and a timestamp match, for example
        /// Profiler_x_1234_2020_01_02_123456_00001.log with pid 1234.
        /// </summary>
        private const string LOG_FILE_PATTERN = @"^(?:Module|Profiler)_.*_(?'pid'\d{1,})_\d{4}_\d{2}_\d{2}_\d{6,9}_\d{5}.log$";

        public LogCleanupJob(IConfiguration configuration, ITelrarioDirectoryProvider directoryProvider, IFile fileSystem, IDateTime dateTime, IProcess process, IRuntimeUtil runtimeUtil)
        {
            _directoryProvider = directoryProvider;
            _fileSystem = fileSystem;
            _dateTime = dateTime;
            _process = process;
            _maxLogFileAge = configuration.GetIntValue("agent.dotnet.log_cleanup_maximum_age_ms");
            // The service handles cleanup only on .NET Framework, outside Azure, and under IIS
            // alone.
            _runningWithService = !runtimeUtil.NetCore && !runtimeUtil.AzureEnvironment && runtimeUtil.IisOnly;
            // With the service present the job runs once, and that run exits at once.
            OneTime = _runningWithService;
        }

        public Task Process(CancellationToken cancellationToken)
        {
            if (_runningWithService)
            {
                // Do not do library managed rolling when running with the service - use it to do the file rolling
                Logger.Debug("Detected executing with service, logging cleanup will not be preformed locally.");
                return Task.CompletedTask;
            }

            // Do nothing if there is no log directory
            if (!_fileSystem.DirectoryExists(_directoryProvider.LogDirectory))
            {
                return Task.CompletedTask;
            }

            string[] logFiles = _fileSystem.GetFiles(_directoryProvider.LogDirectory, "*.log");
            var processes = _process.GetProcesses().ToDictionary(p => p.Id, p => p);

            // A configured value of 86400000 ms gives a maximum age of one day.
            TimeSpan maxAge = TimeSpan.FromMilliseconds(_maxLogFileAge);
            Logger.Debug("Max file age: {0:%d}d {0:%h}h {0:%m}m {0:%s}s {0:%fff}ms", maxAge);

            foreach (string path in logFiles)
            {
                try
                {
                    string fileName = _fileSystem.GetFilename(path);
                    Match match = Regex.Match(fileName, LOG_FILE_PATTERN);
                    if (!match.Success)
                    {
                        continue;
                    }

                    // if the last write time is not greater than the max age, don't delete
                    TimeSpan fileAge = _dateTime.Now - _fileSystem.GetLastWriteTime(path);
                    // A file written less than maxAge ago is kept.
                    if (fileAge < maxAge)
                    {
                        continue;
                    }

                    // the pid is contained within the file name
                    var pidString = match.Groups["pid"];
                    if (pidString == null || !int.TryParse(pidString.Value, out int pid))
                    {
                        continue;
                    }

                    // if the process PID is still tracked, do not delete
                    if (processes.ContainsKey(pid))
                    {
                        continue;
                    }

                    // A failed delete is logged, and the loop goes on to the next file.
                    try
                    {
                        _fileSystem.Delete(path);
                        Logger.Info(() => $"Deleted '{fileName}' (pid: {pid}, last write {fileAge} ago).");
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, $"Unable to delete '{path}'.");
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"Handled exception while processing '{path}' for clean-up.");
                }
            }
            return Task.CompletedTask;
        }
    }
}
