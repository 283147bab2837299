/*
 * Base for metric counters. Subclasses supply a Name and override only the readings they can
 * measure; each of the minimum, current and maximum readings otherwise completes at once with a
 * failure result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics.Counters
{
	public abstract class BaseMetricCounter : IMetricCounter
	{
		#region Implementation of IMetricCounter

		public abstract string Name { get; }

		public virtual Task<MetricResult> GetMinimumValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Failure());

		public virtual Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Failure());

		public virtual Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default) =>
			Task.FromResult(MetricResult.Failure());

		#endregion Implementation of IMetricCounter
	}
}
