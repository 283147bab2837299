/*
 * Keeps a long count that changes only through Interlocked increments and adds, with no setter.
 * The current, minimum and maximum reads all report that same count as a success, so callers get
 * one value three ways.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Metrics.Counters;

namespace DalteNo.Telemetry.Data.Counters
{
    /// <summary>
    /// An <see cref="IMetricCounter"/> class for <see cref="long"/> value-based metric counters
    /// </summary>
    public abstract class LongMetricCounter : BaseMetricCounter, IValueMetricCounter<long>
    {
        /// <summary>
        /// Starts at zero. Adding a negative amount lowers it, and Interlocked.Add wraps around on
        /// overflow instead of throwing.
        /// </summary>
        private long _count;

        /// <inheritdoc />
        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(MetricResult.Success(_count));
        }

        /// <inheritdoc />
        public override Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(MetricResult.Success(_count));
        }

        /// <inheritdoc />
        public override Task<MetricResult> GetMinimumValue(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(MetricResult.Success(_count));
        }

        /// <inheritdoc />
        public void Increment() => Interlocked.Increment(ref _count);
        /// <inheritdoc />
        public void Increment(long by) => Interlocked.Add(ref _count, by);
    }
}
