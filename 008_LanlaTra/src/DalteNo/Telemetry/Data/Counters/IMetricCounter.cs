/*
 * Contract for a named metric that reports its minimum, current and maximum readings
 * asynchronously, each as a MetricResult.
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
