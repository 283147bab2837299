using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Metrics.Counters;

namespace DalteNo.Telemetry.Data.Counters
{
    /// <summary>
    /// A base class for all <see cref="IMetricCounter"/> instances. Enables overriding the min/max/current functions as
    /// necessary.
    /// </summary>
    public abstract class BaseMetricCounter : IMetricCounter
    {
        /// <inheritdoc/>
        public abstract string Name { get; }

        /// <inheritdoc />
        public virtual Task<MetricResult> GetMinimumValue(CancellationToken cancellationToken = default)
        {
            // Each value defaults to a Failure result, so a subclass only overrides the values it
            // can actually provide.
            return Task.FromResult(MetricResult.Failure());
        }

        /// <inheritdoc />
        public virtual Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(MetricResult.Failure());
        }

        /// <inheritdoc />
        public virtual Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(MetricResult.Failure());
        }
    }
}
