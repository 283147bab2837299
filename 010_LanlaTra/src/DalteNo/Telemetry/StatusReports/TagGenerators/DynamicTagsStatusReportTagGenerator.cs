/*
 * Feeds the run-time dynamic tags into the status report as one of its tag generators.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.StatusReports.TagGenerators
{
    public class DynamicTagsStatusReportTagGenerator : IStatusReportTagGenerator
    {
        private readonly IStatusReportDynamicTags _statusReportDynamicTags;

        public DynamicTagsStatusReportTagGenerator(IStatusReportDynamicTags statusReportDynamicTags)
        {
            _statusReportDynamicTags = statusReportDynamicTags;
        }

        /// <summary>
        /// Waits at most ten seconds, or until cancellation, for a first dynamic tag, then returns
        /// a copy of whatever tags exist, which may be empty.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, string>> CreateTags
            (CancellationToken cancellationToken = default) =>
            new Dictionary<string, string>(await _statusReportDynamicTags.GetTags(cancellationToken,
                TimeSpan.FromSeconds(10)).ConfigureAwait(false));
    }
}
