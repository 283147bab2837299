/*
 * Runs as a processing server that forwards queued telemetry measurements to the telemetry service
 * one at a time. Process first checks the opt-out switch and then the ignore-certificate-errors
 * setting. Either one disables the collector and shuts the server down before anything is sent.
 * Otherwise it loops, taking measurements from the collector and submitting them, pausing after
 * transient errors and disabling telemetry for good on a permanent error or any exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Models;
using DalteNo.Wrappers;

using NLog;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace DalteNo.Telemetry
{
    public class TelemetryProcessingServer : IProcessingServer
    {    
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelemetryProcessingServer");

        private readonly ITelemetryOptOut _optOut;
        private readonly ITelemetryCollector _collector;
        private readonly ITelemetryService _service;
        private readonly ITaskWrap _taskWrap;
        private readonly IConfiguration _config;

        public string Name { get; } = "TelemetryProcessingServer";

        public TelemetryProcessingServer(ITelemetryOptOut optOut, ITelemetryCollector collector, ITelemetryService service,
            ITaskWrap taskWrap, IConfiguration config)
        {
            _optOut = optOut;
            _collector = collector;
            _service = service;
            _taskWrap = taskWrap;
            _config = config;
        }

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            if (_optOut.IsOptOutActive())
            {
                Logger.Info("Telemetry opt-out is in effect, all telemetry collection is suppressed.");
                _collector.DisableQueuing();
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            if (_config.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                Logger.Info("The configuration value api.certificate.ignore_cert_errors is enabled. Telemetry will be disabled.");
                _collector.DisableQueuing();
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            Logger.Info("Anonymous telemetry is now active. Opt-out of telemetry by setting the TELRARIO_DOTNET_TELEMETRY_OPTOUT environment variable to '1' or 'true'.");
            TelemetryMeasurement measurement = null;
            while (!cancellationToken.IsCancellationRequested)
            {
                // BlockingTake sits outside the try, so a cancellation while waiting leaves
                // Process as an exception instead of disabling the collector.
                measurement = _collector.BlockingTake(cancellationToken);
                try
                {
                    var result = await _service.SubmitMeasurement(measurement, cancellationToken);

                    Logger.Trace($"Submitted measurement for path {measurement.Path}. Got {result}.");

                    if (result == TelemetrySubmissionResult.PermanentError)
                    {
                        // Throwing here sends a permanent error into the catch below, so it takes
                        // the same disable-and-shutdown path as an unexpected exception.
                        throw new Exception("A permanent error occurred during telemetry submission.");
                    }

                    if (result == TelemetrySubmissionResult.TransientError)
                    {
                        Logger.Trace("A transient error occurred during telemetry submission. Sleeping 60 seconds before trying again. The last measurement was dropped.");
                        // The failed measurement is not resubmitted. The delay gets no token, so a
                        // cancellation during these 60 seconds is only seen when the loop
                        // condition is checked again.
                        await _taskWrap.Delay(60000);
                    }
                }
                catch (Exception e)
                {
                    Logger.Trace(e, $"An error occurred during telemetry submission. Telemetry will be disabled.");

                    // Disabling the collector closes and drains its queue, so later producer calls
                    // are dropped instead of filling a queue nobody reads.
                    _collector.DisableQueuing();
                    processingServerContext.ShutdownProcessingServer();
                    break;
                }

                measurement = null;
            }
        }      
    }
}
