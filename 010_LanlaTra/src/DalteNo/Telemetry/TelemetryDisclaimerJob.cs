/*
 * Shows a one-time telemetry notice on the first startup for a data directory and leaves a marker
 * file so later startups skip it. ProcessOnce checks for the marker and returns at once if it
 * exists. Otherwise it writes the marker before producing any output. Then, only when the process
 * reports itself as user-interactive, it sends the notice to the log and to the console. File and
 * console errors are swallowed, so the job completes without faulting either way.
 */
using System;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Telemetry
{
    public class TelemetryDisclaimerJob : OneTimeBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelemetryDisclaimerJob");

        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IFileWrap                  _fileWrap;
        private readonly IEnvironmentWrap           _environmentWrap;
        private readonly IConsoleWrap               _consoleWrap;

        public override string Name { get; } = "TelemetryDisclaimerJob";

        public TelemetryDisclaimerJob(ITelrarioDirectoryProvider directoryProvider, IFileWrap fileWrap, IEnvironmentWrap environmentWrap, IConsoleWrap consoleWrap)
        {
            _directoryProvider = directoryProvider;
            _fileWrap          = fileWrap;
            _environmentWrap   = environmentWrap;
            _consoleWrap       = consoleWrap;
        }

        protected override Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // Only the marker's presence matters; TouchFile writes it empty.
            var filePath = Path.Combine(_directoryProvider.DataDirectory, ".first-startup");
            // If the earlier TouchFile call failed, no marker exists, so the notice is shown again
            // on the next run.
            if (_fileWrap.Exists(filePath))
            {
                return Task.CompletedTask;
            }

            // Create the file right away, to make sure only one process
            // displays this warning.
            TouchFile(filePath);

            // When not interactive, neither the log nor the console gets the notice, yet the
            // marker is already written, so it will not appear on later startups either.
            if (IsTerminalAvailable())
            {
                // Include telemetry information in the Telrario log
                Logger.Info("The Telrario .NET agent collects usage data in order to help us improve compatibility and security coverage. The data is anonymous and does not contain application data. It is collected by Telrario and is never shared. You can opt-out of telemetry by setting the TELRARIO_AGENT_TELEMETRY_OPTOUT environment variable to '1' or 'true'. Read more about Telrario .NET agent telemetry: https://docs.product.example/en/-net-telemetry.html");

                // Include telemetry information in terminal output.
                try
                {
                    // The log entry above is already written, so a console failure loses only the
                    // terminal copy.
                    _consoleWrap.WriteLine("The Telrario .NET agent collects usage data in order to help us improve compatibility and security coverage. The data is anonymous and does not contain application data. It is collected by Telrario and is never shared. You can opt-out of telemetry by setting the TELRARIO_AGENT_TELEMETRY_OPTOUT environment variable to '1' or 'true'. Read more about Telrario .NET agent telemetry: https://docs.product.example/en/-net-telemetry.html");
                }
                catch
                {
                    // ignored
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Any write error, such as a read-only data directory, is ignored here.
        /// </summary>
        private void TouchFile(string filePath)
        {
            try
            {
                _fileWrap.WriteAllText(filePath, string.Empty);
            }
            catch
            {
                // ignored
            }
        }

        // Affects Console.WriteLine()
        private bool IsTerminalAvailable()
        {
            return _environmentWrap.UserInteractive;
        }
    }
}
