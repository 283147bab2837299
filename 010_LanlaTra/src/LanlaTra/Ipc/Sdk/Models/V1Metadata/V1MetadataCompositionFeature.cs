/*
 * Composition feature metrics, with per-library details keyed by string. The counts and flags are
 * nullable, so an unset value stays distinct from zero or false.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Ipc.Sdk.Models.V1Metadata
{
    public class V1MetadataCompositionFeature
    {
        public bool? Enabled { get; set; }
        public int? TotalObservedWebServices { get; set; }
        public int? TotalObservedDatabases { get; set; }
        public int? TotalObservedLdapEndpoints { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so readers can enumerate it unless a null is assigned.
        /// </summary>
        public IReadOnlyDictionary<string, V1MetadataResponseAppLibraryContent> Libraries { get; set; } = new Dictionary<string, V1MetadataResponseAppLibraryContent>();
    }

    /// <summary>
    /// Details for one library: name, version, class counts and free-form string metadata.
    /// </summary>
    public class V1MetadataResponseAppLibraryContent
    {
        public string FriendlyName { get; set; }
        public string Version { get; set; }

        public int? TotalDiscoveredClasses { get; set; }
        public int? TotalObservedClasses { get; set; }

        public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }
}
