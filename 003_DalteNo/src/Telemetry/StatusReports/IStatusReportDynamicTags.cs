/*
 * Collects name-value tags added at runtime. GetTags returns them asynchronously and requires both
 * a cancellation token and a timeout.
 */
using System;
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
            TimeSpan timeout);
    }
}
