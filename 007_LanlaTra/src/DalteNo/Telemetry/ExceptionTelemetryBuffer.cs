/*
 * Holds exception reports in one process-wide bounded queue of 1000 items, shared through Current,
 * for a consumer that blocks on TakeReportBlocking.
 */
using System;

using System.Collections.Concurrent;
using System.Threading;

using DalteNo.Telemetry.Models;
using NLog;
using DalteNo.Logs;

#nullable enable

namespace DalteNo.Telemetry
{
    public class ExceptionTelemetryBuffer
    {
        private const int MaxProducerQueueSize = 1000;

        private readonly BlockingCollection<ExceptionReport> _queue = new BlockingCollection<ExceptionReport>(MaxProducerQueueSize);

        public event EventHandler? ReportDropped;

        public static ExceptionTelemetryBuffer Current { get; } = new ExceptionTelemetryBuffer();    
        
        public void QueueReport(ExceptionReport report)
        {
            // TryAdd with no timeout fails at once when the queue is full, so the report is
            // discarded and ReportDropped is raised instead of the caller blocking.
            if (!_queue.TryAdd(report))
            {
                ReportDropped?.Invoke(this, new EventArgs());
            }
        }
        
        public ExceptionReport TakeReportBlocking(CancellationToken cancellationToken = default)
        {
            return _queue.Take(cancellationToken);
        }
    }
}
