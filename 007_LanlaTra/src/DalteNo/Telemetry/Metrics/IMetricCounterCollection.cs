using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Metrics
{
    /// <summary>
    /// Represents an object where a collection of metrics should be managed, where metrics may
    /// require a refresh before being read.
    /// </summary>
    public interface IMetricCounterCollection
    {
        /// <summary>
        /// Refreshes all metrics contained within this collection.
        /// </summary>
        Task Refresh(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the flat collection of metric counters.
        /// </summary>
        Task<IReadOnlyDictionary<string, decimal>> GetCounters(CancellationToken cancellationToken = default);
    }
}
