/*
 * Buffers metric values per path with optional extra tags, and BlockingTake waits for the next
 * TelemetryMeasurement. IsDisabled and QueuedCount expose the state of the queue around
 * DisableQueuing.
 */
using System.Collections.Generic;
using System.Threading;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Services.Metrics
{
	public interface IMetricsCollector
	{
		bool IsDisabled { get; }
		int QueuedCount { get; }

		void QueueMetric(
			string path,
			IReadOnlyDictionary<string, decimal> values,
			IReadOnlyDictionary<string, string> extraTags = null);

		TelemetryMeasurement BlockingTake(
			CancellationToken cancellationToken = default);

		void DisableQueuing();
	}
}
