#nullable enable
using System;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

/// <summary>
/// Per-rule activity, with one bucket of events for each outcome state. All five buckets must be
/// set at creation, even when a bucket holds no samples.
/// </summary>
[DataContract]
public class ProtectionRuleActivity
{
    /// <summary>
    /// Gets or sets is the sample and metric data for an ineffective rule
    /// </summary>
    [DataMember(Name = "ineffective")]
    public required RuleEventsDTM Ineffective { get; init; }

    /// <summary>
    /// Gets or sets the sample and metric data for a blocked rule
    /// </summary>
    [DataMember(Name = "blocked")]
    public required RuleEventsDTM Blocked { get; init; }

    /// <summary>
    /// Gets or sets the sample and metric data for an exploit rule
    /// </summary>
    [DataMember(Name = "exploited")]
    public required RuleEventsDTM Exploited { get; init; }

    /// <summary>
    /// Gets or sets the sample and metric data for a suspicious rule
    /// </summary>
    [DataMember(Name = "suspicious")]
    public required RuleEventsDTM Suspicious { get; init; }

    /// <summary>
    /// Gets or sets the sample and metric data for a blocked at perimeter rule
    /// </summary>
    [DataMember(Name = "blockedAtPerimeter")]
    public required RuleEventsDTM BlockedAtPerimeter { get; init; }

    /// <summary>
    /// Gets or sets the time of the first event seen for this rule.
    /// </summary>
    [DataMember(Name = "startTime")]
    public required DateTime StartTime { get; init; }
}
