/*
 * Protect feature metrics, with per-sink observations keyed by string; the counts and timestamps
 * stay null until set.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Ipc.Sdk.Models.V1Metadata
{
    public class V1MetadataProtectFeature
    {
        public bool? Enabled { get; set; }

        public int? TotalObservedAttacks { get; set; }
        public DateTimeOffset? LastObservedAttack { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null.
        /// </summary>
        public IReadOnlyDictionary<string, V1MetadataResponseObservedSinkMetric> ObservedSinks { get; set; } = new Dictionary<string, V1MetadataResponseObservedSinkMetric>();

    }
    
    /// <summary>
    /// Count and last-seen time for one sink; the count is a long.
    /// </summary>
    public class V1MetadataResponseObservedSinkMetric
    {
        public long? TotalObserved { get; set; }
        public DateTimeOffset? LastObserved { get; set; }
    }
}
