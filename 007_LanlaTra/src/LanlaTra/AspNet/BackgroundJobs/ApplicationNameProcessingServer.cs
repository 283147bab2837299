/*
 * Sends the configured application name, together with the app's physical path, to a service
 * through a named pipe client, and sends it again each time the "application.name" setting
 * changes. The constructor works out once whether sensors are installed in-framework; only then
 * does it subscribe to ConfigChanged, and only then does Process keep running. OnConfigChanged,
 * the cancellation callback and the Process loop share one AsyncAutoResetEvent: a Set wakes the
 * loop to send the current name. Dispose unsubscribes under the same condition, so subscribing and
 * unsubscribing stay paired.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.AspNet.NamedPipe;
using LanlaTra.Platform;
using NLog;

namespace LanlaTra.AspNet.BackgroundJobs
{
    public class ApplicationNameProcessingServer : IProcessingServer, IDisposable
    {
        private readonly IConfiguration _config;
        private readonly ISensorNamedPipeClient _pipeClient;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly bool _inFrameworkInstalledSensors;

        public string Name => nameof(ApplicationNameProcessingServer);

        /// <summary>
        /// Set by OnConfigChanged and by the cancellation callback, awaited by the Process loop.
        /// </summary>
        private readonly AsyncAutoResetEvent _signal = new AsyncAutoResetEvent();

        public ApplicationNameProcessingServer(IConfiguration config, ISensorNamedPipeClient pipeClient, ISensorsEnvironment sensorsEnvironment, IRuntimeUtil runtimeUtil)
        {
            _config = config;
            _pipeClient = pipeClient;
            _sensorsEnvironment = sensorsEnvironment;
            // Computed once: true only when runtimeUtil reports IisOnly and not AzureEnvironment.
            // It decides both the subscription and whether Process runs.
            _inFrameworkInstalledSensors = runtimeUtil.IisOnly && !runtimeUtil.AzureEnvironment;

            if (_inFrameworkInstalledSensors)
            {
                _config.ConfigChanged += OnConfigChanged;
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to any other key are ignored, so the loop stays asleep.
            if(e.ChangedContainsAny("application.name"))
            {
                _signal.Set();
            }
        }

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            if (_inFrameworkInstalledSensors == false)
            {
                // Outside the in-framework case the server asks its context to shut it down, so no
                // name is ever sent.
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            // in case service is in a restart window or application changed service outputs we
            // break the wait up within a certain interval. This is a workaround to the service
            // no longer having a dependable shutdown callback for restarts.
            cancellationToken.Register(state => { ((AsyncAutoResetEvent)state).Set(); }, _signal);

            // The loop sends once on entry, then again after each wake. After cancellation the
            // callback's Set ends the wait, and this condition then stops the loop.
            while (cancellationToken.IsCancellationRequested == false)
            {
#pragma warning disable CC0120 // This variable can be declared inside the smallest scope necessary

                // Get the app name from config manager and make the call to service.
                var payloadAppName = _config.GetStringValue("application.name");
#pragma warning restore CC0120 // This variable can be declared inside the smallest scope necessary
                // A null or empty name sends nothing, but the loop still waits for the next
                // change.
                if (string.IsNullOrEmpty(payloadAppName) == false)
                {
                    var payload = new ApplicationName
                    {
                        PhysicalPath = _sensorsEnvironment.AppInfo.PhysicalPath, Name = payloadAppName
                    };
                    Logging.LogDebug(() => $"{nameof(ApplicationNameProcessingServer)} - sending application name '{payload.Name}' to service");
                    _pipeClient.SendMessage((int)MessageKinds.ToServiceMessageKinds.SetApplicationName, payload);
                }

                // No token is passed here. Only the cancellation registration above releases this
                // wait on shutdown.
                await _signal.WaitAsync();
            }
        }

        public void Dispose()
        {
            if (_inFrameworkInstalledSensors)
            {
                // Mirrors the constructor's condition, so a handler is only removed where one was
                // added.
                _config.ConfigChanged -= OnConfigChanged;
            }
        }
    }
}
