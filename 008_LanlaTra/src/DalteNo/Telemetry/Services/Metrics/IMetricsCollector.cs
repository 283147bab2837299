/*
 * Contract for a metric queue. Producers add either a path with named decimal values and optional
 * extra tags, or a ready TelemetryMeasurement, and a consumer awaits items one at a time with
 * Take.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Services.Metrics
{
    public interface IMetricsCollector
    {
        bool IsDisabled { get; }

        Task QueueMetric(
            string path,
            IReadOnlyDictionary<string, decimal> values,
            IReadOnlyDictionary<string, string> extraTags = null,
            CancellationToken cancellationToken = default);

        void QueueMetric(TelemetryMeasurement measurement, CancellationToken cancellationToken = default);


        Task<TelemetryMeasurement> Take(CancellationToken cancellationToken = default);

        void DisableQueuing();
    }
}
