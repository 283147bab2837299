/*
 * Sends the configured application name to a service over a named pipe. It sends once when Process
 * starts, and again each time configuration reports a change to "application.name". The
 * constructor subscribes OnConfigChanged, which sets an auto-reset signal. Process loops: it reads
 * the value, sends an ApplicationName message paired with the app's physical path, and then awaits
 * that signal. Cancellation sets the same signal, so the pending wait completes and the loop
 * condition ends the run.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.AspNet.NamedPipe;
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTraNetFramework.BackgroundJobs
{
    public class ApplicationNameProcessingServer : IProcessingServer
    {
        private readonly IConfiguration _config;
        private readonly ISensorNamedPipeClient _pipeClient;
        private readonly AppInfo _appInfo;

	    /// <summary>
	    /// Shared by the config handler and the cancellation callback; either one wakes the loop in
	    /// Process.
	    /// </summary>
	    private readonly AsyncAutoResetEvent _signal = new AsyncAutoResetEvent();

        private static readonly ILogger Logger = NLogManager.CreateLogger("ApplicationNameProcessingServer");
        public string Name => "ApplicationNameProcessingServer";

        public ApplicationNameProcessingServer(IConfiguration config, ISensorNamedPipeClient pipeClient, AppInfo appInfo)
        {
            _config = config;
            _pipeClient = pipeClient;
            _appInfo = appInfo;
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("application.name"))
            {
                _signal.Set();
            }
        }

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            // Assume this cancel code block will come back after we wait...
            cancellationToken.Register(state =>
            {
                // Let it fall out
                var signal = (AsyncAutoResetEvent) state;
                signal.Set();
            }, _signal);

            while (!cancellationToken.IsCancellationRequested)
            {
                var appName = _config.GetStringValue("application.name");
                // A missing or empty name sends nothing, but the loop still waits and retries
                // after the next change.
                if (!string.IsNullOrEmpty(appName))
                {
                    var applicationNameMessage = new ApplicationName()
                    {
                        PhysicalPath = _appInfo.PhysicalPath,
                        Name = appName
                    };

                    Logging.LogDebug(() => $"{Name} - sending application name '{applicationNameMessage.Name}' to service");
                    _pipeClient.SendMessage((int)MessageTypeEnum.ApplicationName, applicationNameMessage);
                }

                await _signal.WaitAsync();
            }
        }
    }
}
