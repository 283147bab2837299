using DalteNo.Logs;
using DalteNo.Telemetry.Models;
using DalteNo.Wrappers;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Services.Metrics
{
    /// <summary>
    /// Responsible for collecting metric measurements and making them available for submission.
    /// </summary>
    public class MetricsCollector : IMetricsCollector
    {
        /// <summary>
        /// The queue holds at most 100 measurements. Once it is full, TryWrite fails and new
        /// measurements are dropped rather than waiting, so callers are never blocked by a slow or
        /// stalled sender.
        /// </summary>
        private const int MaxQueueSize = 100;
        private static readonly ILogger Logger = NLogManager.CreateLogger("MetricsCollector");
        private static readonly IReadOnlyDictionary<string, string> EmptyTags = new Dictionary<string, string>();
        /// <summary>
        /// Completing this channel's writer is what disables the collector. IsDisabled reads the
        /// reader's completion, which only becomes true once the writer is completed and every
        /// queued item has been read out.
        /// </summary>
        private readonly Channel<TelemetryMeasurement> _queue = Channel.CreateBounded<TelemetryMeasurement>(MaxQueueSize);
        private readonly ITelemetryDefaultTagContainer _defaultTagContainer;

        /// <summary>
        /// Indicates if this measurement collector is obsolete.
        /// This can happen if, for example, measurement submission fails.
        /// An obsolete collector will only discard the incoming measurements.
        /// </summary>
        public bool IsDisabled => _queue.Reader.Completion.IsCompleted;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="defaultTagContainer">Default tag container instance.</param>
        public MetricsCollector(ITelemetryDefaultTagContainer defaultTagContainer)
        {
            _defaultTagContainer = defaultTagContainer;
        }

        /// <summary>
        /// Queue a measurement for submission.
        /// This measurement will be queued by the collector and later returned via <see cref="Take"/>.
        ///
        /// This method will drop measurements when the collector internal queue has reached its maximum size.
        /// Measurements will also be dropped when telemetry has been disabled.
        /// </summary>
        /// <param name="path">Metric name.</param>
        /// <param name="values">Values for this metric.</param>
        /// <param name="extraTags">Extra tags for this metric.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task QueueMetric(
            string path, 
            IReadOnlyDictionary<string, decimal> values,
            IReadOnlyDictionary<string, string> extraTags = null, 
            CancellationToken cancellationToken = default)
        {
            if (IsDisabled)
            {
                return;
            }

            var defaultTags = await _defaultTagContainer.GetDefaultTags(cancellationToken);
            // A null extraTags is treated as no extra tags, so the merge below always has two
            // sequences to combine.
            extraTags = extraTags ?? EmptyTags;
            
            // Merge all the tags
            var tags = defaultTags.Concat(extraTags)
                .ToDictionary(
                    x => x.Key, 
                    x => x.Value);

            // ToDictionary throws on a duplicate key. An extra tag that repeats a default tag name
            // therefore makes this call fail instead of overriding the default.
            var measurement = new TelemetryMeasurement(path)
            {
                Values = values,
                Tags = tags
            };
            // The synchronous overload repeats the disabled check. Disabling can happen while
            // GetDefaultTags is being awaited above.
            QueueMetric(measurement, cancellationToken);
        }

        /// <summary>
        /// Queue a measurement for submission.
        /// This measurement will be queued by the collector and later returned via <see cref="Take"/>.
        ///
        /// This method will drop measurements when the collector internal queue has reached its maximum size.
        /// Measurements will also be dropped when telemetry has been disabled.
        /// </summary>
        /// <param name="measurement">Measurement to queue for submission.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public void QueueMetric(TelemetryMeasurement measurement, CancellationToken cancellationToken = default)
        {
            if (IsDisabled)
            {
                return;
            }
            // TryWrite returns false in two cases: the queue already holds 100 items, or the
            // writer has been completed. Either way the measurement is discarded.
            if (_queue.Writer.TryWrite(measurement))
            {
                return;
            }
            
            // IsDisabled is checked again here to tell the two failures apart. A full queue and a
            // disabled collector produce different log messages.
            Logger.Trace(IsDisabled
                ? $"Dropped telemetry measurement for path '{measurement.Path}'. Queuing is disabled."
                : $"Dropped telemetry measurement for path '{measurement.Path}'.");
        }

        /// <summary>
        /// Returns the next measurement that is queued for submission.
        /// </summary>
        public async Task<TelemetryMeasurement> Take(CancellationToken cancellationToken = default)
        {
            // Once queuing is disabled and the queue has been drained, ReadAsync throws
            // ChannelClosedException instead of waiting forever. That exception is what ends the
            // consumer loop.
            return await _queue.Reader.ReadAsync(cancellationToken);
        }

        /// <summary>
        /// Disable the queuing of new measurements.
        /// </summary>
        public void DisableQueuing()
        {
            // The writer is completed before draining. Any QueueMetric call that races with this
            // one then fails TryWrite and cannot add an item after the drain loop has finished.
            _queue.Writer.Complete();
            
            var discardedMeasurements = 0;
            // Draining the queue lets the reader's completion finish. That makes IsDisabled true,
            // and already queued measurements are never handed out by Take.
            while (_queue.Reader.TryRead(out var _))
            {
                discardedMeasurements++;
            }
            
            Logger.Trace($"Telemetry collection was disabled, {discardedMeasurements} measurements were dropped.");
        }
    }
}
