/*
 * Background job that runs the file analysis engine over the application's root directory and the
 * child directories listed for it. The constructor derives a repeat interval from configuration
 * with a floor of 60 seconds. When no positive value is configured, the job calls
 * SuppressFurtherExecution on every run. Each run returns early when assess is disabled, waits 10
 * seconds on the first run only, and suppresses further runs if the root directory is missing.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Wrappers;
using LanlaTra.Startup.Platform;
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis
{
	public class FileAnalysisJob : IBackgroundJob
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("FileAnalysisJob");

		private readonly IFileAnalysisEngine _fileAnalysisEngine;
		private readonly IChildDirectoryListProvider _childDirectoryListProvider;
		private readonly IConfiguration _config;
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly IFileWrap _fileWrap;
		/// <summary>
		/// True only when the configured interval is positive, even if that value was below the
		/// minimum and ignored.
		/// </summary>
		private readonly bool _enableJobInterval;

		public string Name { get; } = "FileAnalysisJob";
		/// <summary>
		/// Default value, and also the floor that configured values are compared against.
		/// </summary>
		public TimeSpan Interval { get; private set; } = TimeSpan.FromMilliseconds(60_000);

		public FileAnalysisJob(IFileAnalysisEngine fileAnalysisEngine,
			IChildDirectoryListProvider childDirectoryListProvider,
			IConfiguration config,
			ISensorsEnvironment sensorsEnvironment,
			IFileWrap fileWrap)
		{
			_fileAnalysisEngine = fileAnalysisEngine;
			_childDirectoryListProvider = childDirectoryListProvider;
			_config = config;
			_sensorsEnvironment = sensorsEnvironment;
			_fileWrap = fileWrap;

			// Example: 300000 sets Interval to 5 minutes; 30000 logs a warning and keeps 60000 but
			// still enables repeating; 0 or a negative value leaves repeating disabled.
			var fileAnalysisIntervalMs = config.GetIntValue("agent.dotnet.file_analysis_time_ms");
			if (fileAnalysisIntervalMs > 0)
			{
				var timeSpan = TimeSpan.FromMilliseconds(fileAnalysisIntervalMs);
				if (timeSpan >= Interval)
				{
					Interval = timeSpan;
				}
				else
				{
					Logger.Warn(string.Format(
						"Timer configuration key '{0}' value '{1}' is set below the minimum interval threshold. The timer will be set to {2} ms",
						"agent.dotnet.file_analysis_time_ms", timeSpan.TotalMilliseconds, Interval.TotalMilliseconds));
				}
				_enableJobInterval = true;
			}
		}

		/// <summary>
		/// Instance state, so the startup delay happens once per job instance.
		/// </summary>
		private bool _initialRun = true;

		public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			// This runs before the assess.enable check, so a non-repeating job is suppressed even
			// on a run that performs no analysis.
			if(!_enableJobInterval) 
				jobContext.SuppressFurtherExecution();

			if(_config.GetBoolValue("assess.enable") == false)
				return;

			if (_initialRun)
			{ 
				// wait 10 seconds before the first run
				await Task.Delay(10000, cancellationToken);
				_initialRun = false;
			}

			// make sure this exists before running jobs
			var appRootPath = _sensorsEnvironment.AppInfo.PhysicalPath;
			if (!_fileWrap.DirectoryExists(appRootPath))
			{
				Logger.Error("Application '"+_sensorsEnvironment.AppInfo.AppName+"' root directory '"+appRootPath+"' does not exist. File analysis will not be performed.");
				jobContext.SuppressFurtherExecution();
				return ;
			}

			var childDirectories = _childDirectoryListProvider.GetChildDirectories(appRootPath);
			
			// NOTE: This method will block until analysis is complete.
			_fileAnalysisEngine.FindVulnerabilities(appRootPath, childDirectories, cancellationToken);
		}
	}
}
