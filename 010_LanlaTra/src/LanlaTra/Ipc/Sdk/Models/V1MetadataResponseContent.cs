/*
 * Payload of a metadata reply, made of agent, app and server sections plus feature metrics. Scalar
 * members are nullable or reference types and stay null until set. The collection members and the
 * effective configuration start as empty objects, so readers can enumerate them without null
 * checks unless a null is assigned. Features has no default and stays null until filled.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Ipc.Sdk.Models.V1Metadata;

namespace LanlaTra.Ipc.Sdk.Models
{
    public class V1MetadataResponseContent: IIpcResponseContent
    {
        /// <summary>
        /// Nullable, so an unset status is distinct from any defined status value.
        /// </summary>
        public V1MetadataAgentStatus? AgentStatus { get; set; }
        
        public string AgentVersion { get; set; }
        
        public string AgentType { get; set; }

        public string AgentUrl { get; set; }
        public string AgentBitness { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public IReadOnlyCollection<string> AgentModes { get; set; } = Array.Empty<string>();
        public bool? AgentIsConnected { get; set; }
        public DateTimeOffset? AgentStartupTime { get; set; }
        /// <summary>
        /// Starts as an empty configuration state, whose own collections are also empty.
        /// </summary>
        public MetadataResponseEffectiveConfigState AgentEffectiveConfiguration { get; set; } = new ();
        public string AgentLogsDirectory { get; set; }

        /*
         * App section
         */
        public int? AppPid { get; set; }
        public string AppName { get; set; }
        public string AppPhysicalPath { get; set; }
        public string AppVirtualPath { get; set; }
        public string AppUser { get; set; }
        public string AppWorkingDirectory { get; set; }
        public int? AppTotalRequests { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null.
        /// </summary>
        public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        /*
         *  Server section
         */
        public string ServerPath { get; set; }
        public string ServerCommandLine { get; set; }
        public string ServerName { get; set; }
        public string ServerType { get; set; }
        public string RuntimeVersion { get; set; }
        
        /// <summary>
        /// Has no default, so it stays null unless the sender fills it.
        /// </summary>
        public V1MetadataFeatures Features { get; set; }
    }

    /// <summary>
    /// Effective configuration: the setting entries keyed by string, the issues found and the YAML
    /// file paths, all starting empty.
    /// </summary>
    public class MetadataResponseEffectiveConfigState
    {
        public IReadOnlyDictionary<string, V1MetadataResponseEffectiveConfigValueContent> State { get; set; } = new Dictionary<string, V1MetadataResponseEffectiveConfigValueContent>();
        public IReadOnlyCollection<string> Issues { get; set; } = Array.Empty<string>();
        public IReadOnlyCollection<string> YamlFilePaths { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// One setting entry: its value, an optional redaction flag, where it came from and extra
    /// metadata, all stored as text except the flag.
    /// </summary>
    public class V1MetadataResponseEffectiveConfigValueContent
    {
        public string Value { get; set; }
        public bool? Redacted { get; set; }
        public string Source { get; set; }
        public string Metadata { get; set; }
    }

    /// <summary>
    /// Groups the three feature sections; each one stays null unless it is set.
    /// </summary>
    public class V1MetadataFeatures
    {
        public V1MetadataAssessFeature Assess { get; set; }
        public V1MetadataProtectFeature Protect { get; set; }
        public V1MetadataCompositionFeature Composition { get; set; }
    }
}
