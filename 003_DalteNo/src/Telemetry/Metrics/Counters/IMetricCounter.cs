/*
 * Named metric source whose minimum, current and maximum readings are each fetched asynchronously
 * as a MetricResult, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics.Counters
{
	public interface IMetricCounter
	{
		string Name { get; }
		Task<MetricResult> GetMinimumValue(CancellationToken cancellationToken = default);
		Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default);
		Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default);
	}
}
