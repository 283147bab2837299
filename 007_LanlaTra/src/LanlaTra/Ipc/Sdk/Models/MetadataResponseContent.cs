using System;
using System.Collections.Generic;

namespace LanlaTra.Ipc.Sdk.Models;

/// <summary>
/// Snapshot of agent, application, server and runtime state for the tray tool.
/// </summary>
public class MetadataResponseContent : IIpcResponseContent
{
    public AgentStatus AgentStatus { get; set; }

    public string? AgentVersion { get; set; }

    public string? AgentType { get; set; }

    /// <summary>
    /// Read from the "api.url" setting.
    /// </summary>
    public string? AgentUrl { get; set; }

    public string? AgentBitness { get; set; }

    public bool AgentIsConnected { get; set; }

    /// <summary>
    /// The time the agent first was able to interact with the Sensors Environment. Note that this should not be
    /// interpreted as the Application Start Time, since that's just the time we were able to start communicating with
    /// the UI for the first time.
    /// </summary>
    public DateTimeOffset? AgentStartupTime { get; set; }

    /// <summary>
    /// The absolute or relative path to the directory containing agent logs.
    /// </summary>
    public string? AgentLogsDirectory { get; set; }

    /// <summary>
    /// Defaults to empty so consumers never see null.
    /// </summary>
    public IReadOnlyCollection<string> AgentModes { get; set; } = Array.Empty<string>();

    public int AppPid { get; set; }

    public string? AppName { get; set; }

    public string? AppPhysicalPath { get; set; }

    public string? AppVirtualPath { get; set; }

    public string? AppUser { get; set; }

    public string? AppWorkingDirectory { get; set; }

    public string? ServerPath { get; set; }

    public string? ServerCommandLine { get; set; }

    public string? ServerName { get; set; }

    public string? ServerType { get; set; }

    /// <summary>
    /// Taken from the tray update message, which is built from the activity tracker's request
    /// count.
    /// </summary>
    public int AppTotalRequests { get; set; }

    public int AppDiscoveredRoutes { get; set; }

    /// <summary>
    /// Unique routes seen by the agent explorer, as opposed to routes discovered.
    /// </summary>
    public int AppObservedRoutes { get; set; }

    public string? RuntimeVersion { get; set; }

    /// <summary>
    /// Gets or sets arbitrary key-value metadata. Use this property for responses which should provide new information
    /// without being breaking changes.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Defaults to an empty state so it is never null.
    /// </summary>
    public MetadataResponseEffectiveConfigState AgentEffectiveConfiguration { get; set; }  = new MetadataResponseEffectiveConfigState();
}
