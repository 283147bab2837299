/*
 * Groups counters behind an asynchronous Refresh step and a lookup that returns counter values as
 * decimals keyed by name.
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
