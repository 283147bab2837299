/*
 * Runs a background loop that collects queued exception reports, adds shared tags to them and
 * submits them to a telemetry service. Process first checks telemetry opt-out and the
 * ignore_cert_errors setting; if either applies, it stops the collector from queuing and shuts the
 * processing server down. Otherwise it fetches the common tags once and waits for a first report.
 * It then pauses 30 seconds so more reports can accumulate, sends that batch, and from then on
 * sends whatever is queued every three hours. SendExceptionReports retries a transient failure
 * once after 60 seconds, and a permanent failure throws, which Process turns into shutdown with
 * queuing disabled.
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

namespace DalteNo.Telemetry
{
    public class ExceptionReportProcessingServer : IProcessingServer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ExceptionReportProcessingServer");
        private readonly IExceptionReportCollector _exceptionReportCollector;
        private readonly ITelemetryService _telemetryService;
        private readonly IStatusReportDynamicTags _dynamicTags;
        private readonly ITaskWrap _taskWrap;
        private readonly Dropped _droppedReportCount;
        private readonly Sent _sentReportCount;
        private readonly ITelemetryOptOut _optOut;
        private readonly IConfiguration _config;

        public string Name => "ExceptionReportProcessingServer";

        /// <summary>
        /// Delay between the first report arriving and the first batch being sent, so reports
        /// raised shortly afterwards go in the same submission.
        /// </summary>
        private readonly TimeSpan _initialWait = TimeSpan.FromSeconds(30);
        private readonly TimeSpan _reportingPeriod = TimeSpan.FromHours(3);

        public ExceptionReportProcessingServer(
            IExceptionReportCollector exceptionReportCollector,
            ITelemetryService telemetryService,
            IStatusReportDynamicTags dynamicTags,
            ITaskWrap taskWrap,
            Dropped droppedReportCount,
            Sent sentReportCount,
            ITelemetryOptOut optOut,
            IConfiguration config
        )
        {
            _exceptionReportCollector = exceptionReportCollector;
            _telemetryService = telemetryService;
            _dynamicTags = dynamicTags;
            _taskWrap = taskWrap;
            _droppedReportCount = droppedReportCount;
            _sentReportCount = sentReportCount;
            _optOut = optOut;
            _config = config;
        }

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            // Both early exits disable queuing so the collector stops holding reports that would
            // never be drained.
            if (_optOut.IsOptOutActive())
            {
                Logger.Info("Telemetry opt-out is in effect, all error telemetry collection is suppressed.");
                _exceptionReportCollector.DisableQueuing();
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            if (_config.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                Logger.Info("The configuration value api.certificate.ignore_cert_errors is enabled. Error telemetry will be disabled.");
                _exceptionReportCollector.DisableQueuing();
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            Logger.Info("Anonymous error telemetry is now active. Opt-out of telemetry by setting the TELRARIO_DOTNET_TELEMETRY_OPTOUT environment variable to '1' or 'true'.");

            // Tags are read once and reused for every later batch, so tag changes after startup do
            // not reach later reports.
            var commonTags = await GetCommonTags(cancellationToken);
            try
            {
                // The int.MaxValue timeout makes this wait for the first report; if TryTake
                // returns false, the first send is skipped and the periodic loop starts.
                if (_exceptionReportCollector.TryTake(out var errorReport, int.MaxValue, cancellationToken))
                {
                    await _taskWrap.Delay(_initialWait);

                    var errorReports = GetQueuedExceptionReports(commonTags, cancellationToken);
                    // This report was taken directly rather than through
                    // GetQueuedExceptionReports, so the common tags are added here and it is
                    // placed first in the batch.
                    foreach (var tag in commonTags)
                        ((ICollection<KeyValuePair<string, string>>)errorReport.ExtraTags).Add(tag);
                    errorReports.Insert(0, errorReport);

                    _exceptionReportCollector.ClearDuplicateCache();
                    await SendExceptionReports(errorReports, cancellationToken, retry: false);
                }

                // Each cycle waits the full period before draining, and an empty drain skips
                // submission entirely.
                while (!cancellationToken.IsCancellationRequested)
                {
                    await _taskWrap.Delay(_reportingPeriod);

                    var reports = GetQueuedExceptionReports(commonTags, cancellationToken);
                    if (reports.Count <= 0)
                        continue;

                    _exceptionReportCollector.ClearDuplicateCache();
                    await SendExceptionReports(reports, cancellationToken, retry: false);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the one raised for a permanent submission error, ends
                // reporting for the rest of the process lifetime.
                Logger.Trace(ex, "An error occurred during error report submission. No more reports will be submitted.");
                processingServerContext.ShutdownProcessingServer();
                _exceptionReportCollector.DisableQueuing();
            }
        }

        /// <summary>
        /// Builds reportVersion=v1 plus the environment tags fetched with a 10-second limit; a
        /// dynamic tag also named reportVersion would make Add throw, and because this call is
        /// outside the try block that exception leaves Process.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, string>> GetCommonTags(CancellationToken cancellationToken)
        {
            var tags = new Dictionary<string, string>
            {
                { "reportVersion", "v1" }
            };

            var environmentTags = await _dynamicTags.GetTags(cancellationToken, TimeSpan.FromSeconds(10));
            foreach (var environmentTag in environmentTags)
            {
                tags.Add(environmentTag.Key, environmentTag.Value);
            }

            return tags;
        }

        /// <summary>
        /// Drains the queue by taking reports with a timeout of 30 until a take returns false,
        /// tagging each one; an empty queue yields an empty list.
        /// </summary>
        private List<ExceptionReport> GetQueuedExceptionReports(
            IReadOnlyDictionary<string, string> commonTags,
            CancellationToken cancellationToken = default)
        {
            var result = new List<ExceptionReport>();
            while (_exceptionReportCollector.TryTake(out var exceptionReport, 30, cancellationToken))
            {
                // The cast lets key/value pairs be added through the collection interface of
                // ExtraTags.
                foreach (var tag in commonTags)
                {
                    ((ICollection<KeyValuePair<string, string>>)exceptionReport.ExtraTags).Add(tag);
                }

                result.Add(exceptionReport);
            }

            return result;
        }

        /// <summary>
        /// The retry flag allows only one retry: the first transient error recurses with retry
        /// true, and a second transient error drops the batch.
        /// </summary>
        private async Task SendExceptionReports(List<ExceptionReport> reports, CancellationToken cancellationToken, bool retry)
        {
            var submissionResult = await _telemetryService.SubmitExceptionReports(reports, cancellationToken);
            Logger.Trace($"Submitted {reports.Count} error reports. Retry = {retry}. Got {submissionResult}.");

            // The dropped count is recorded before throwing, because the catch in Process does not
            // count reports.
            if (submissionResult == TelemetrySubmissionResult.PermanentError)
            {
                _droppedReportCount.Increment(reports.Count);
                throw new ApplicationException($"A permanent error occurred during error report submission. Dropping {reports.Count} reports.");
            }

            if (submissionResult == TelemetrySubmissionResult.TransientError && !retry)
            {
                Logger.Trace("A transient error occurred during telemetry submission. Sleeping 60 seconds before trying again. ");
                // Takes milliseconds here, unlike the TimeSpan delays elsewhere; 60 * 1000 is 60
                // seconds.
                await _taskWrap.Delay(60 * 1000);
                await SendExceptionReports(reports, cancellationToken, retry: true);
            }
            else if (submissionResult == TelemetrySubmissionResult.TransientError && retry)
            {
                _droppedReportCount.Increment(reports.Count);
                Logger.Trace($"A transient error occurred during telemetry submission. Dropping {reports.Count} reports.");
            }
            else if (submissionResult == TelemetrySubmissionResult.SubmissionSucceeded)
            {
                // Results other than the three handled here change neither counter.
                _sentReportCount.Increment(reports.Count);
            }
        }
    }
}
