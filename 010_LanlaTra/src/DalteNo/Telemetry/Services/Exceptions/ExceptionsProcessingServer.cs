/*
 * Runs a background loop that pulls batches of collected exception reports every three hours and
 * submits them to the telemetry service, retrying transient failures. Before looping it checks the
 * opt-out and a certificate-ignore setting; either one disables queuing in the collector and shuts
 * the server down through the context. Any exception in the loop, including a permanent submission
 * error or cancellation, ends submission the same way. Sent and dropped counters record the
 * outcome of each batch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using static DalteNo.Telemetry.Metrics.Counters.Implementations.ExceptionReportCounters;
using DalteNo.Telemetry.Models;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Telemetry.Services.Exceptions
{
    public class ExceptionsProcessingServer : IProcessingServer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ExceptionsProcessingServer");
        private readonly IExceptionsCollector _exceptionsCollector;
        private readonly ITelemetryService _telemetryService;
        private readonly ITaskWrap _taskWrap;
        private readonly Dropped _droppedReportCount;
        private readonly Sent _sentReportCount;
        private readonly ITelemetryOptOut _optOut;
        private readonly IConfiguration _config;

        public string Name => "ExceptionsProcessingServer";

        public ExceptionsProcessingServer(
            IExceptionsCollector exceptionsCollector,
            ITelemetryService telemetryService,
            ITaskWrap taskWrap,
            Dropped droppedReportCount,
            Sent sentReportCount,
            ITelemetryOptOut optOut,
            IConfiguration config)
        {
            _exceptionsCollector = exceptionsCollector;
            _telemetryService = telemetryService;
            _taskWrap = taskWrap;
            _droppedReportCount = droppedReportCount;
            _sentReportCount = sentReportCount;
            _optOut = optOut;
            _config = config;
        }

        /// <summary>
        /// Both guard checks run once, before any batch is fetched, so they are not re-evaluated
        /// while the loop is running.
        /// </summary>
        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            if (_optOut.IsOptOutActive())
            {
                Logger.Info("Telemetry opt-out is in effect, all error telemetry collection is suppressed.");
                await _exceptionsCollector.DisableQueuing(cancellationToken);
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            if (_config.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                Logger.Info("The configuration value api.certificate.ignore_cert_errors is enabled. Error telemetry will be disabled.");
                await _exceptionsCollector.DisableQueuing(cancellationToken);
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            Logger.Info("Anonymous error telemetry is now active. Opt-out of telemetry by setting the TELRARIO_AGENT_TELEMETRY_OPTOUT " +
                "environment variable to '1' or 'true'.");

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var reports = await _exceptionsCollector.GetBatch(cancellationToken);
                    await SendExceptionReports(reports, cancellationToken);
                    // Cancelling during this delay throws, so the loop normally ends through the
                    // catch block rather than through the while condition.
                    await Task.Delay(TimeSpan.FromHours(3), cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // This is reached by permanent submission errors, unexpected result values,
                // failures from the collector and cancellation alike, and it is logged only at
                // trace level.
                Logger.Trace(ex, "An error occurred during error report submission. " +
                    "No more reports will be submitted.");

                processingServerContext.ShutdownProcessingServer();
                await _exceptionsCollector.DisableQueuing(cancellationToken);
            }
        }

        /// <summary>
        /// Tries one batch up to five times, and only TransientError leads to another attempt,
        /// after a 60-second wait through the task wrapper. For example, five transient results in
        /// a row mean five submits and five waits, including one after the last attempt, before the
        /// whole batch counts as dropped.
        /// </summary>
        private async Task SendExceptionReports(IReadOnlyCollection<ExceptionReportWithOccurrences> reports, CancellationToken cancellationToken)
        {
            const int maxTries = 5;
            var isSuccessfullySent = false;

            for (var i = 0; i < maxTries && !isSuccessfullySent; ++i)
            {
                var result = await _telemetryService.SubmitExceptionReports(reports, cancellationToken);

                Logger.Trace($"Submitted {reports.Count} error reports. Got {result}.");

                switch (result)
                {
                    case TelemetrySubmissionResult.Success:
                        isSuccessfullySent = true;
                        // The counter adds reports, not submissions, so a batch of 12 adds 12.
                        _sentReportCount.Increment(reports.Count);
                        break;
                    case TelemetrySubmissionResult.TransientError:
                        Logger.Trace($"A transient error occurred during telemetry submission. Sleeping 60 seconds before trying again. ");
                        await _taskWrap.Delay(TimeSpan.FromSeconds(60), cancellationToken);
                        break;
                    case TelemetrySubmissionResult.PermanentError:
                        // The batch counts as dropped before the throw, which escapes the loop in
                        // Process and stops all further submission.
                        _droppedReportCount.Increment(reports.Count);
                        throw new ApplicationException(
                            $"A permanent error occurred during error report submission. " +
                            $"Dropping {reports.Count} reports.");
                    default:
                        // Any result value not handled above also throws and ends submission.
                        throw new ArgumentOutOfRangeException();
                }
            }

            // This branch is reached only when all five attempts returned TransientError. The
            // batch is dropped without throwing, so Process goes on to the next batch.
            if (!isSuccessfullySent)
            {
                _droppedReportCount.Increment(reports.Count);
                Logger.Trace($"A transient error occurred during telemetry submission. " +
                             $"Dropping {reports.Count} reports.");
            }
        }
    }
}
