/*
 * Builds a mutable Dictionary of tag names to values asynchronously, unlike the read-only
 * dictionaries returned elsewhere.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
	public interface ITelemetryDefaultTagGenerator
	{
		Task<Dictionary<string, string>> CreateTags(CancellationToken cancellationToken = default);
	}
}
