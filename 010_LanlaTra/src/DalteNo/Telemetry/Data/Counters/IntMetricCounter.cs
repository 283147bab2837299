/*
 * Keeps an int count that is changed atomically through Interlocked, so concurrent increments,
 * adds and sets lose no updates; only the current value reports success, while minimum and maximum
 * keep the base failure result.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Metrics.Counters;

namespace DalteNo.Telemetry.Data.Counters
{
    /// <summary>
    /// An <see cref="IMetricCounter"/> class for <see cref="int"/> value-based metric counters
    /// </summary>
    public abstract class IntMetricCounter : BaseMetricCounter, IValueMetricCounter<int>
    {
        private int _count;

        /// <inheritdoc />
        public override Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default)
        {
            // A plain int read is atomic, so this returns some whole written value.
            return Task.FromResult(MetricResult.Success(_count));
        }

        /// <inheritdoc />
        public void Increment() => Interlocked.Increment(ref _count);
        /// <inheritdoc />
        public void Increment(int by) => Interlocked.Add(ref _count, by);
        /// <inheritdoc />
        public void Set(int value) => Interlocked.Exchange(ref _count, value);
    }
}
