/*
 * Deletes old module and profiler log files from the log directory once the process that wrote
 * them has exited. Each run lists the *.log files and keeps only names matching the pattern. It
 * then deletes those whose last write is at least the configured age and whose embedded pid is not
 * a running process. The directory, clock, file system and process list come from injected
 * dependencies.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Utilities;
using NLog;

namespace Telrario.LocalClient.Jobs
{
	public class LogCleanupJob : IBackgroundJob
	{
		// Captures the pid of the process that created a log file
		private const string LogFilePattern = @"^(?:Module|Profiler)_.*_(?'pid'\d{1,})_\d{4}_\d{2}_\d{2}_\d{6,9}_\d{5}.log$";

		private static readonly ILogger Logger = NLogManager.CreateLogger("LogCleanupJob");

		public TimeSpan Interval { get; } = TimeSpan.FromDays(1);

		public string Name => "LogCleanupJob";

		private readonly ITelrarioDirectoryProvider _directoryProvider;

		private readonly IFile _fileSystem;

		private readonly IDateTime _dateTime;

		private readonly IProcessWrap _process;

		private readonly int _maxLogFileAge;

		private readonly bool _runningWithService;

		public LogCleanupJob(IConfiguration configuration, ITelrarioDirectoryProvider directoryProvider,
			IFile fileSystem, IDateTime dateTime, IProcessWrap process, IRuntimeUtil runtimeUtil)
		{
			_directoryProvider = directoryProvider;
			_fileSystem = fileSystem;
			_dateTime = dateTime;
			_process = process;
			// Age is read in milliseconds as an int, so values above about 24.8 days do not
			// fit.
			_maxLogFileAge = configuration.GetIntValue("agent.dotnet.log_cleanup_maximum_age_ms");
			_runningWithService = runtimeUtil.IsRunningWithService();
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			/*
			 * If we are running with the Telrario Service then that service should be operating the .LocalClient
			 * so it is preferred that the log cleanup be performed by the service 
			 */
			if (_runningWithService)
			{
				Logger.Debug(() => $@"Detected executing with service, logging cleanup will not be preformed locally.");
				// Unlike the missing-directory case below, this path also calls
				// SuppressFurtherExecution on the context before returning.
				jobContext.SuppressFurtherExecution();
				return Task.CompletedTask;
			}

			// A missing log directory ends this run without suppressing later ones.
			if (!_fileSystem.DirectoryExists(_directoryProvider.LogDirectory))
			{
				return Task.CompletedTask;
			}

			var runningPids = _process.GetRunningProcessIds()
				.ToDictionary(id => id, _ => true);

			var maxAge = TimeSpan.FromMilliseconds(_maxLogFileAge);
			var logFiles = _fileSystem.GetFiles(_directoryProvider.LogDirectory, "*.log");
			Logger.Debug(() => $@"Considering {logFiles.Length} files for logs older then '{maxAge:%d}d {maxAge:%h}h {maxAge:%m}m {maxAge:%s}s {maxAge:%fff}ms'.");

			for (var i = 0; i < logFiles.Length; i++)
			{
				var logFile = logFiles[i];

				// This is checked outside the try block, so a cancellation leaves the loop instead
				// of being logged as a per-file warning.
				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					var fileName = _fileSystem.GetFilename(logFile);
					// The pattern is matched against the bare file name, and any .log file that
					// does not fit it is left alone whatever its age.
					var matches = Regex.Match(fileName, LogFilePattern);
					if (!matches.Success)
					{
						continue;
					}

					var fileAge = _dateTime.Now - _fileSystem.GetLastWriteTime(logFile);
					// Example: with a maximum age of 86,400,000 ms (one day), a file last written
					// 30 hours ago qualifies and one written 20 hours ago does not.
					if (fileAge >=  maxAge)
					{

						var pidGroup = matches.Groups["pid"];
						if (pidGroup != null)
						{
							// A pid too large for an int fails to parse, and the file is kept.
							if (Int32.TryParse(pidGroup.Value, out int pid))
							{
								// A file is kept while any running process has its pid, including
								// an unrelated process that reuses that number.
								if (!runningPids.ContainsKey(pid))
								{
									try
									{
										_fileSystem.Delete(logFile);
										Logger.Info(() => $@"Deleted old log '{fileName}' (pid: {pid}, last write {fileAge} ago).");
									}
									catch (Exception ex)
									{
										Logger.Warn(ex, () => $@"Unable to delete '{logFile}'.");
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Any other failure for this file is logged, and the loop moves on to the next
					// file.
					Logger.Warn(ex, () => $@"Handled exception while processing '{logFile}' for clean-up.");
				}
			}

			return Task.CompletedTask;
		}
	}
}
