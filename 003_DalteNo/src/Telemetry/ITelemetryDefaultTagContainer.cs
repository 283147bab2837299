/*
 * Supplies default telemetry tags and a machine id asynchronously. Two flags report whether each
 * of these is already cached.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
	public interface ITelemetryDefaultTagContainer
	{
		bool AreTagsCached { get; }
		bool IsMachineIdCached { get; }

		Task<IReadOnlyDictionary<string, string>> GetDefaultTags(CancellationToken cancellationToken = default);
		Task<string> GetMachineId(CancellationToken cancellationToken = default);
	}
}
