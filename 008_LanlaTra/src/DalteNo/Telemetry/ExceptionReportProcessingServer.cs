/*
 * Collects queued exception reports and submits them in batches to a telemetry service, unless
 * telemetry opt-out or the ignore-cert-errors setting turns it off. Process checks both gates and
 * builds a set of common tags. It then blocks until a first report arrives, waits, and sends that
 * report with everything else queued. After that it drains and sends the queue once per reporting
 * period. A permanent submission error throws out of SendExceptionReports, and Process reacts by
 * shutting the server down and disabling queuing on the collector.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Models;
using DalteNo.Wrappers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
    public class ExceptionReportProcessingServer : IProcessingServer
    {
        private readonly IExceptionReportCollector _exceptionReportCollector;
        private readonly ITelemetryService _telemetryService;
        private readonly IStatusReportDynamicTags _dynamicTags;
        private readonly ITaskWrap _taskWrap;
        /// <summary>
        /// Both counters are incremented by the size of a whole batch, never by a single report.
        /// </summary>
        private readonly Metrics.Counters.Implementations.ExceptionReportCounters.Dropped _droppedReportCount;
        private readonly Metrics.Counters.Implementations.ExceptionReportCounters.Sent _sentReportCount;
        private readonly ITelemetryOptOut _optOut;
        private readonly IConfiguration _config;

        public string Name => nameof(ExceptionReportProcessingServer);

        /// <summary>
        /// Applied once, after the first report is taken, so reports raised shortly afterwards join
        /// the first batch.
        /// </summary>
        private readonly TimeSpan _initialWait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Pause between later drains of the queue; this delay is not given the cancellation token.
        /// </summary>
        private readonly TimeSpan _reportingPeriod = TimeSpan.FromHours(3);

        public ExceptionReportProcessingServer(
            IExceptionReportCollector exceptionReportCollector,
            ITelemetryService telemetryService,
            IStatusReportDynamicTags dynamicTags,
            ITaskWrap taskWrap,
            Metrics.Counters.Implementations.ExceptionReportCounters.Dropped droppedReportCount,
            Metrics.Counters.Implementations.ExceptionReportCounters.Sent sentReportCount,
            ITelemetryOptOut optOut,
            IConfiguration config
            )
        {
            _config = config;
            _dynamicTags = dynamicTags;
            _exceptionReportCollector = exceptionReportCollector;
            _telemetryService = telemetryService;
            _optOut = optOut;
            _taskWrap = taskWrap;
            _droppedReportCount = droppedReportCount;
            _sentReportCount = sentReportCount;

        }

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            // Each gate disables queuing and shuts the server down before any tag lookup or
            // submission happens.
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

            Logger.Info(
                "Anonymous error telemetry is now active. Opt-out of telemetry by setting the TELRARIO_DOTNET_TELEMETRY_OPTOUT environment variable to '1' or 'true'.");

            // Awaited outside the try, so a failure while building tags escapes Process instead of
            // reaching the catch below.
            IReadOnlyDictionary<string, string> commonTags = await GetCommonTags(cancellationToken);

            try
            {
                // Blocks with no timeout until a first report is queued, so an agent that never
                // hits an error sends nothing. This report is taken before common tags are applied,
                // so they are added to it below.
                if (_exceptionReportCollector.TryTake(out ExceptionReport? mostRecentReport, int.MaxValue, cancellationToken))
                {
                    // Inital wait.
                    await _taskWrap.Delay(_initialWait);

                    // Draining after the initial wait means a burst of errors near startup is sent
                    // as a single submission.
                    List<ExceptionReport> reports = GetQueuedExceptionReports(commonTags, cancellationToken);
                    // Cleared once per batch that is sent.
                    _exceptionReportCollector.ClearDuplicateCache();
                    foreach (var item in commonTags)
                    {
                        ((ICollection<KeyValuePair<string, string>>)mostRecentReport.ExtraTags).Add(item);
                    }
                    // Index 0 keeps the report that woke the loop at the head of the batch.
                    reports.Insert(0, mostRecentReport);

                    await SendExceptionReports(reports, cancellationToken, false);
                }

                // Cancellation is only checked here, after a full reporting-period delay and send
                // have finished.
                while (!cancellationToken.IsCancellationRequested)
                {
                    await _taskWrap.Delay(_reportingPeriod);

                    List<ExceptionReport> reports = GetQueuedExceptionReports(commonTags, cancellationToken);
                    // An empty drain neither submits nor clears the duplicate cache.
                    if (reports.Count > 0)
                    {
                        _exceptionReportCollector.ClearDuplicateCache();
                        await SendExceptionReports(reports, cancellationToken, false);
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions here likely mean we had a problem reporting on error telemetry and we should cease reporting
                Logger.Trace(ex, "An error occurred during error report submission. No more reports will be submitted.");
                // Reached when SendExceptionReports throws on a permanent error, or when a
                // collector or delay call fails; after it no further batches are sent.
                processingServerContext.ShutdownProcessingServer();
                _exceptionReportCollector.DisableQueuing();
            }
        }

        private async Task<IReadOnlyDictionary<string, string>> GetCommonTags(CancellationToken cancellationToken)
        {
            // The entry "reportVersion" is added first, so Dictionary.Add throws if the dynamic
            // tags also contain that key.
            Dictionary<string, string> _commonTags = new Dictionary<string, string>();
            _commonTags.Add("reportVersion", "v1");

            // The dynamic tags are fetched with a ten-second timeout.
            IDictionary<string, string>? dynamicTags = await _dynamicTags.GetTags(cancellationToken, TimeSpan.FromSeconds(10.0));
            foreach (var tag in dynamicTags)
            {
                _commonTags.Add(tag.Key, tag.Value);
            }
            return _commonTags;
        }

        /// <summary>
        /// Takes reports until the first TryTake that fails within the timeout of 30. For example,
        /// with three reports queued, the fourth call fails and a list of three tagged reports is
        /// returned.
        /// </summary>
        private List<ExceptionReport> GetQueuedExceptionReports(IReadOnlyDictionary<string, string> commonTags, CancellationToken cancellationToken = new CancellationToken())
        {
            var reports = new List<ExceptionReport>();
            while (_exceptionReportCollector.TryTake(out ExceptionReport? report, 30, cancellationToken))
            {
                foreach (var item in commonTags)
                {
                    ((ICollection<KeyValuePair<string, string>>)report.ExtraTags).Add(item);
                }
                reports.Add(report);
            }
            return reports;
        }

        private async Task SendExceptionReports(List<ExceptionReport> reports, CancellationToken cancellationToken, bool retry)
        {
            // A single submission covers the whole list.
            var result = await _telemetryService.SubmitExceptionReports(reports, cancellationToken);

            Logger.Trace($"Submitted {reports.Count} error reports. Retry = {retry}. Got {result}.");

            // The dropped count is raised before throwing, so these reports are counted even
            // though the exception ends reporting.
            if (result == TelemetrySubmissionResult.PermanentError)
            {
                _droppedReportCount.Increment(reports.Count);
                throw new ApplicationException($"A permanent error occurred during error report submission. Dropping {reports.Count} reports.");
            }

            // A first transient error waits and then calls this method again with retry set. A
            // second transient error drops the batch without throwing, so the caller's loop keeps
            // running. For example, with five reports and two transient results, the service is
            // called twice and the dropped count rises by 5 once.
            if (result == TelemetrySubmissionResult.TransientError && !retry)
            {
                Logger.Trace("A transient error occurred during telemetry submission. Sleeping 60 seconds before trying again. ");
                await _taskWrap.Delay(60_000);
                await SendExceptionReports(reports, cancellationToken, true);
            }
            else if (result == TelemetrySubmissionResult.TransientError && retry)
            {
                _droppedReportCount.Increment(reports.Count);
                Logger.Trace($"A transient error occurred during telemetry submission. Dropping {reports.Count} reports.");
            }
            else if (result == TelemetrySubmissionResult.Success)
            {
                _sentReportCount.Increment(reports.Count);
            }
        }

        /// <summary>
        /// A single static logger is shared by all instances and named after the class.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ExceptionReportProcessingServer));
    }
}
