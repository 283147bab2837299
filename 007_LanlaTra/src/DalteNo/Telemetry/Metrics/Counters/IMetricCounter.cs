using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters
{
    /// <summary>
    /// An interface to represent an object that counts a metric.
    /// </summary>
    public interface IMetricCounter
    {
        /// <summary>
        /// The canonical name of this metric.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the minimum value of this metric as a <code>decimal</code>.
        /// </summary>
        Task<MetricResult> GetMinimumValue(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the current value of this metric as a <code>decimal</code>.
        /// </summary>
        Task<MetricResult> GetCurrentValue(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the maximum value of this metric as a <code>decimal</code>.
        /// </summary>
        Task<MetricResult> GetMaximumValue(CancellationToken cancellationToken = default);
    }
}
