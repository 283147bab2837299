/*
 * Contract for a named metric that gives minimum, current and maximum readings. Each reading is
 * fetched asynchronously as a MetricResult and can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Data.Counters
{
	public interface IMetricCounter
	{
		string Name { get; }

		Task<MetricResult> GetMinimumValue(CancellationToken cancellationToken = default);

		Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default);

		Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default);
	}
}
