/*
 * Contract for tags added by name and value at runtime, read back under both a cancellation token
 * and a timeout.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.StatusReports
{
    public interface IStatusReportDynamicTags
    {
        void AddTag(string name, string value);

        Task<IReadOnlyDictionary<string, string>> GetTags(
            CancellationToken cancellationToken,
            System.TimeSpan timeout);
    }
}
