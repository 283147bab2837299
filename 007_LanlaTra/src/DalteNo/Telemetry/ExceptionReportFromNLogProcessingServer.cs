/*
 * Runs as a processing server that pulls exception reports one at a time from the shared
 * ExceptionTelemetryBuffer and passes each to the collector, which sanitizes, deduplicates and
 * queues it. When the buffer raises ReportDropped, the dropped-report counter is incremented. The
 * event subscription is made in the constructor and removed in Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using NLog;
using ExceptionReportCounters = DalteNo.Telemetry.Metrics.Counters.Implementations.ExceptionReportCounters;

namespace DalteNo.Telemetry;

public class ExceptionReportFromNLogProcessingServer : IProcessingServer, IDisposable
{
    private readonly IExceptionReportCollector _exceptionReportCollector;
    private readonly ExceptionReportCounters.Dropped _droppedReportCounter;
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ExceptionReportFromNLogProcessingServer));

    public string Name { get; } = nameof(ExceptionReportFromNLogProcessingServer);

    public ExceptionReportFromNLogProcessingServer(
        IExceptionReportCollector exceptionReportCollector,
        ExceptionReportCounters.Dropped droppedReportCounter)
    {
        _exceptionReportCollector = exceptionReportCollector;
        _droppedReportCounter = droppedReportCounter;

        // The buffer is static and shared, so it keeps this handler, and this instance, alive
        // until Dispose unsubscribes.
        ExceptionTelemetryBuffer.Current.ReportDropped += OnReportDropped;
    }

    private void OnReportDropped(object? sender, EventArgs e)
    {
        Logger.Trace("Exception report could not be queued for processing.");
        _droppedReportCounter.Increment();
    }

    public Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
    {
        // The loop runs on the calling thread and checks the token only between reports, so a
        // completed Task is returned only after cancellation has been seen.
        while (!cancellationToken.IsCancellationRequested)
        {
            var report = ExceptionTelemetryBuffer.Current.TakeReportBlocking(cancellationToken);

            _exceptionReportCollector.Queue(report);
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        ExceptionTelemetryBuffer.Current.ReportDropped -= OnReportDropped;
    }
}
