/*
 * Contract for a source that asynchronously builds status report tags as name-value strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.StatusReports.TagGenerators
{
    public interface IStatusReportTagGenerator
    {
        Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default);
    }
}
