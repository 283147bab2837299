/*
 * Buffers telemetry measurements in a bounded queue of 100 for a consumer that drains it with
 * BlockingTake. The Queue and QueueMetric overloads all build a TelemetryMeasurement and end in
 * the same non-blocking enqueue. That enqueue drops the measurement when the queue is full, or
 * after DisableQueuing has closed the queue for good.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using DalteNo.Logs;
using DalteNo.Telemetry.Models;

using NLog;

namespace DalteNo.Telemetry
{
    public class TelemetryCollector : ITelemetryCollector
    {
        private const int MaxQueueSize = 100;

        private static readonly ILogger Logger = NLogManager.CreateLogger("TelemetryCollector");

        private readonly BlockingCollection<TelemetryMeasurement> _queue = new BlockingCollection<TelemetryMeasurement>(MaxQueueSize);

        /// <summary>
        /// Becomes true once DisableQueuing has called CompleteAdding, and nothing here sets it
        /// back.
        /// </summary>
        public bool IsDisabled => _queue.IsAddingCompleted;

        public int QueuedCount => _queue.Count;

        public void Queue(TelemetryMeasurement measurement)
        {
            try
            {
                // TryAdd with no timeout returns false at once when 100 items are waiting, so
                // producers never block here.
                if (!_queue.TryAdd(measurement))
                {
                    Logger.Trace($"Dropped telemetry measurement for path '{measurement.Path}'.");
                }
            }
            catch (InvalidOperationException)
            {
                // After CompleteAdding, BlockingCollection throws InvalidOperationException from
                // TryAdd, which is how a disabled collector shows up here.
                Logger.Trace($"Dropped telemetry measurement for path '{measurement.Path}'. Queuing is disabled.");
            }
        }

        public void Queue(string path, TelemetryMeasurementType type, IDictionary<string, decimal> values, IDictionary<string, string> extraTags = null)
        {
            // A null extraTags is replaced by an empty dictionary so consumers never see null
            // tags.
            var measurement = new TelemetryMeasurement(path, type)
            {
                Values = values,
                ExtraTags = extraTags ?? new Dictionary<string, string>()
            };

            Queue(measurement);
        }

        public void Queue(string path, TelemetryMeasurementType type, params (string, decimal)[] values)
        {
            var measurement = new TelemetryMeasurement(path, type);

            // Each (name, value) tuple becomes one entry in Values, in argument order.
            foreach (var tuple in values)
            {
                var (name, value) = tuple;
                measurement.Values.Add(name, value);
            }

            Queue(measurement);
        }

        public void QueueMetric(string path, IDictionary<string, decimal> values, IDictionary<string, string> extraTags = null)
        {
            this.Queue(path, TelemetryMeasurementType.Metric, values, extraTags);
        }

        public void QueueMetric(string path, params (string, decimal)[] values)
        {
            this.Queue(path, TelemetryMeasurementType.Metric, values);
        }

        public TelemetryMeasurement BlockingTake(CancellationToken cancellationToken = default)
        {
            // Blocks until a measurement is available. Cancellation raises
            // OperationCanceledException, and once the queue is completed and empty, Take throws
            // InvalidOperationException.
            return _queue.Take(cancellationToken);
        }

        public void DisableQueuing()
        {
            int dropped = 0;

            // now its been marked as complete, nobody can add anything
            _queue.CompleteAdding();

            // unless we keep taking out items, somebody adding might be blocking on Add
            while (_queue.TryTake(out _)) dropped++;

            Logger.Trace($"Telemetry collection was disabled, {dropped} measurements were dropped.");
        }
    }
}
