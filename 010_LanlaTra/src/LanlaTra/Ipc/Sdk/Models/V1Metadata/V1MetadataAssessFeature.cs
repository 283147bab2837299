/*
 * Assess feature metrics; every member is nullable, so an unset value stays distinct from zero or
 * false.
 */
using System;

namespace LanlaTra.Ipc.Sdk.Models.V1Metadata
{
    public class V1MetadataAssessFeature
    {
        public bool? Enabled { get; set; }
        
        public int? TotalObservedVulnerabilities { get; set; }
        public DateTimeOffset? LastObservedVulnerability { get; set; }
        
        public int? TotalDiscoveredRoutes { get; set; }
        public int? TotalObservedRoutes { get; set; }
        
    }
}
