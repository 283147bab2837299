/*
 * Takes measurements from the collector one at a time and submits each through the telemetry
 * service until the token is cancelled or a failure stops it. Before the loop starts, telemetry
 * opt-out and the ignore_cert_errors setting are each checked once. Either one stops the server
 * without submitting anything. Every stop path first calls DisableQueuing on the collector and
 * then shuts the processing server down through its context.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Models;
using DalteNo.Wrappers;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Services.Metrics
{
    /// <summary>
    /// Metric processing server implementation.
    /// This server will take incoming measures and send them to the Telrario back-end.
    /// </summary>
    public class MetricsProcessingServer : IProcessingServer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MetricsProcessingServer");
        private readonly ITelemetryOptOut _optOut;
        private readonly IMetricsCollector _collector;
        private readonly ITelemetryService _service;
        private readonly ITaskWrap _taskWrap;
        private readonly IConfiguration _config;

        public string Name => "MetricsProcessingServer";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="optOut">Telemetry opt-out instance.</param>
        /// <param name="collector">Collector from which measurements are taken.</param>
        /// <param name="service">Telemetry service to use.</param>
        /// <param name="taskWrap">Task wrap.</param>
        /// <param name="config">Configuration.</param>
        public MetricsProcessingServer(
            ITelemetryOptOut optOut,
            IMetricsCollector collector, 
            ITelemetryService service,
            ITaskWrap taskWrap,
            IConfiguration config)
        {
            _optOut = optOut;
            _collector = collector;
            _service = service;
            _taskWrap = taskWrap;
            _config = config;
        }

        /// <summary>
        /// Process incoming telemetry measurements.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="processingServerContext">Process context.</param>
        public async Task Process(
            CancellationToken cancellationToken, 
            ProcessingServerContext processingServerContext)
        {
            if (_optOut.IsOptOutActive())
            {
                Logger.Info("Telemetry opt-out is in effect, all telemetry collection is suppressed.");
                // Queuing is disabled before the shutdown, so measurements queued after this point
                // are dropped and never wait for a server that will not read them.
                _collector.DisableQueuing();
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            // When certificate errors are ignored, telemetry takes the same stop path as opt-out.
            if (_config.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                Logger.Info("The configuration value api.certificate.ignore_cert_errors is enabled. Telemetry will be disabled.");
                _collector.DisableQueuing();
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            Logger.Info("Anonymous telemetry is now active. Opt-out of telemetry by setting the TELRARIO_AGENT_TELEMETRY_OPTOUT environment variable to '1' or 'true'.");

            // Cancellation is also checked here, between iterations. A cancellation that
            // interrupts Take or Delay throws instead and ends in the catch below.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Take waits until a measurement is available, so the loop blocks while
                    // nothing is queued.
                    var measurement = await _collector.Take(cancellationToken);
                    var result = await _service.SubmitMeasurement(measurement, cancellationToken);
                    
                    Logger.Trace($"Submitted measurement for path {measurement.Path}. Got {result}.");
                    if (result == TelemetrySubmissionResult.PermanentError)
                    {
                        // A permanent error is thrown rather than handled here, so the catch block
                        // stays the only place that disables telemetry.
                        throw new Exception("A permanent error occurred during telemetry submission.");
                    }
                    
                    // A transient error does not stop telemetry. The failed measurement is not
                    // requeued, and the loop pauses for 60 * 1000 ms, which is 60 seconds, before
                    // taking the next one.
                    if (result == TelemetrySubmissionResult.TransientError)
                    {
                        Logger.Trace("A transient error occurred during telemetry submission. Sleeping 60 seconds before trying again. The last measurement was dropped.");
                        await _taskWrap.Delay(60 * 1000, cancellationToken);
                    }
                }
                catch (Exception e)
                {
                    // Any exception lands here, including the permanent-error exception and a
                    // cancellation from Take or Delay, and telemetry is disabled for the rest of
                    // the process.
                    Logger.Trace(e, "An error occurred during telemetry submission. Telemetry will be disabled.");
                    _collector.DisableQueuing();
                    processingServerContext.ShutdownProcessingServer();
                    // The loop is exited because the server has already been shut down.
                    break;
                }
            }
        }
    }
}
