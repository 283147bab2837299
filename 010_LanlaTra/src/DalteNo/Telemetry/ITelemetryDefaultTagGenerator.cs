/*
 * Builds the default telemetry tags asynchronously as a read-only name-to-value map; the token
 * defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
    public interface ITelemetryDefaultTagGenerator
    {
        Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default);
    }
}
