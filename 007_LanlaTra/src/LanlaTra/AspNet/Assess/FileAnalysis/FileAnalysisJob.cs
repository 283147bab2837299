/*
 * Schedules the file analysis as a background job that feeds the application's physical root and
 * its child directories into the analysis engine. The constructor reads a millisecond setting that
 * decides whether the job repeats and how often. Process checks whether assessment is enabled and
 * waits 10 seconds on its first pass. It also confirms that the root directory exists before
 * handing off to the engine.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Extensions;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Wrappers;
using LanlaTra.Startup.Platform;

namespace LanlaTra.AspNet.Assess.FileAnalysis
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
        /// True only when the configured interval is above zero; otherwise Process stops the job
        /// from being scheduled again after its first run.
        /// </summary>
        private readonly bool _enableJobInterval;

        /// <summary>
        /// Cleared only after the startup delay completes, so a run cancelled during the delay will
        /// delay again next time.
        /// </summary>
        private bool _initialRun = true;

        public string Name { get; } = "FileAnalysisJob";

        /// <summary>
        /// 60000 ms is both the default and the minimum; the constructor can raise it but never
        /// lower it.
        /// </summary>
        public TimeSpan Interval { get; private set; } = TimeSpan.FromMilliseconds(60000);
        

        public FileAnalysisJob(
            IFileAnalysisEngine fileAnalysisEngine,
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

            // A value of zero or below leaves repetition off and keeps the default interval.
            var milliseconds = _config.GetIntValue("agent.dotnet.file_analysis_time_ms");
            if (milliseconds > 0)
            {
                _enableJobInterval = true;

                var intervalConfiguration = TimeSpan.FromMilliseconds(milliseconds);

                // For example, 30000 logs a warning and the interval stays at 60000, while 120000
                // replaces it.
                if (intervalConfiguration < Interval)
                {
                    Logger.Warn($"Timer configuration key '{"agent.dotnet.file_analysis_time_ms"}' value '{intervalConfiguration.TotalMilliseconds}' is set below the minimum interval threshold. The timer will be set to {Interval.TotalMilliseconds} ms");
                }
                else
                {
                    Interval = intervalConfiguration;
                }
            }
        }
        public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // This runs before the assess check, so a non-repeating job is suppressed even on a
            // pass that does no analysis.
            if (!_enableJobInterval)
            {
                // Do not re-run this analysis on the normal background task interval
                jobContext.SuppressFurtherExecution();
            }
            
            // When repetition is enabled, a disabled assess setting only skips this pass, and the
            // setting is read again on the next interval.
            if (_config.GetBoolValue("assess.enable") == false)
            {
                return;
            }

            if (_initialRun)
            {
                // Wait for a moment to start the analysis to allow IIS to get past startup phase, etc
                await Task.Delay(10000, cancellationToken);
                _initialRun = false;
            }

            var physicalAppRoot = _sensorsEnvironment.AppInfo.PhysicalPath;

            // A missing root stops all future runs, even when a repeat interval is configured.
            if (_fileWrap.DirectoryExists(physicalAppRoot) == false)
            {
                Logger.Error($"Application '{_sensorsEnvironment.AppInfo.AppName}' root directory '{physicalAppRoot}' does not exist. File analysis will not be performed.");
                // No sense trying this again
                jobContext.SuppressFurtherExecution();
                return;
            }
            
            var childDirectories = _childDirectoryListProvider.GetChildDirectories(physicalAppRoot);

            // A null result from the provider is passed on as null rather than as an empty list.
            _fileAnalysisEngine.FindVulnerabilities(physicalAppRoot, childDirectories?.ToList(), cancellationToken);
        }
    }
}
