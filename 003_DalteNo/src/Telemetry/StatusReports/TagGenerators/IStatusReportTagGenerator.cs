/*
 * Produces a read-only set of status report tags asynchronously, with optional cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.StatusReports.TagGenerators
{
	public interface IStatusReportTagGenerator
	{
		Task<IReadOnlyDictionary<string, string>> CreateTags(
			CancellationToken cancellationToken = default);
	}
}
