/*
 * On its single run per process, checks for a ".first-startup" marker file in the data directory.
 * If the file is absent, the job creates it and, when the environment reports an interactive
 * session, prints the telemetry notice to the console and also logs it. Any later process that
 * finds the marker skips the notice. A failed write is swallowed, so the notice can appear again
 * on a later start. File, environment and console access all go through injected wrappers.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Jobs
{
    /// <summary>
    /// Runs once per app process on startup and checks whether a display message should be sent about telemetry collection.
    /// </summary>
    public class FirstStartupCheckJob : OneTimeBackgroundJob
    {
        /// <summary>
        /// Written verbatim both to the console and to the log.
        /// </summary>
        private const string TelemetryNotice =
            "The Telrario .NET agent collects usage data in order to help us improve compatibility and security coverage. The data is anonymous and does not contain application data. It is collected by Telrario and is never shared. You can opt-out of telemetry by setting the TELRARIO_DOTNET_TELEMETRY_OPTOUT environment variable to '1' or 'true'. Read more about Telrario .NET agent telemetry: https://docs.vendor.example/en/-net-telemetry.html";

        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IFileWrap _fileWrap;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConsoleWrap _consoleWrap;

        public override string Name { get; } = nameof(FirstStartupCheckJob);

        public FirstStartupCheckJob(ITelrarioDirectoryProvider directoryProvider, IFileWrap fileWrap, IEnvironmentWrap environmentWrap, IConsoleWrap consoleWrap)
        {
            _directoryProvider = directoryProvider;
            _fileWrap = fileWrap;
            _environmentWrap = environmentWrap;
            _consoleWrap = consoleWrap;
        }

        protected override Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            var firstStartupFile = Path.Combine(_directoryProvider.DataDirectory, ".first-startup");
            if (!_fileWrap.Exists(firstStartupFile))
            {
                // The marker is written before the terminal check, so a first start without an
                // interactive session uses up the notice and it will not be shown on later starts.
                TouchFile(firstStartupFile);

                if (IsTerminalAvailable())
                {
                    _consoleWrap.WriteLine(TelemetryNotice);
                    Logging.LogInfo(TelemetryNotice);
                }
            }

            // All work here is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        private void TouchFile(string filePath)
        {
            try
            {
                // An empty file is enough because only the file's existence is ever checked.
                _fileWrap.WriteAllText(filePath, string.Empty);
            }
            catch
            {
                // Ignored
            }
        }

        private bool IsTerminalAvailable()
        {
            // UserInteractive stands in for "a terminal can show the notice"; when it is false the
            // notice goes neither to the console nor to the log.
            return _environmentWrap.UserInteractive;
        }
    }
}
