/*
 * Moves exception reports from the static NLog exception buffer into the exceptions collector, one
 * at a time, until cancellation is requested. The constructor subscribes to the buffer's
 * ReportDropped event, so each report the buffer could not queue writes a trace line and
 * increments the dropped counter. Dispose removes that handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Data.Counters.Implementations;
using NLog;
using DalteNo.Telemetry.Metrics.Counters.Implementations;

namespace DalteNo.Telemetry.Services.Exceptions
{
    public class ExceptionsFromNLogProcessingServer : IProcessingServer, IDisposable
    {
        private readonly IExceptionsCollector _exceptionsCollector;
        private readonly ExceptionReportCounters.Dropped _droppedReportCounter;

        public string Name => "ExceptionsFromNLogProcessingServer";
        private static readonly ILogger Logger = NLogManager.CreateLogger("ExceptionsFromNLogProcessingServer");

        public ExceptionsFromNLogProcessingServer(
            IExceptionsCollector exceptionsCollector,
            ExceptionReportCounters.Dropped droppedReportCounter)
        {
            _exceptionsCollector = exceptionsCollector;
            _droppedReportCounter = droppedReportCounter;
            // Subscribing to the static buffer keeps this instance referenced from it until
            // Dispose unsubscribes.
            ExceptionsFromNLogBuffer.Current.ReportDropped += OnReportDropped;
        }

        private void OnReportDropped(object sender, EventArgs e)
        {
            Logger.Trace("Exception report could not be queued for processing.");
            _droppedReportCounter.Increment();
        }

        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            // Cancellation is checked only between reports, while awaits inside TakeReport and
            // Queue receive the same token.
            while (!cancellationToken.IsCancellationRequested)
            {
                var report = await ExceptionsFromNLogBuffer.Current.TakeReport(cancellationToken);
                await _exceptionsCollector.Queue(report, cancellationToken);
            }
        }

        /// <summary>
        /// Without this call, drops would keep incrementing this instance's counter after it is
        /// discarded.
        /// </summary>
        public void Dispose() => ExceptionsFromNLogBuffer.Current.ReportDropped -= OnReportDropped;
    }
}
