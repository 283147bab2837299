/*
 * Contract for a set of counters that can be refreshed and then read as a map from counter name to
 * decimal value.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace DalteNo.Telemetry.Data.Counters
{
    public interface IMetricCounterCollection
    {
        Task Refresh(CancellationToken cancellationToken = default);

        Task<IReadOnlyDictionary<string, decimal>> GetCounters(CancellationToken cancellationToken = default);
    }
}
