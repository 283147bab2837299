#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

/// <summary>
/// Events for one outcome state of a rule: a limited set of samples plus the full count.
/// </summary>
[DataContract]
public class RuleEventsDTM
{

    /// <summary>
    /// Gets or sets list of <see cref="ProtectRuleSampleDTM"/> containing the limited list of log entries 
    /// for the specified state of the rule.  Samples must be gathered by the datamodel consumer.
    /// </summary>
    [DataMember(Name = "samples")]
    public required List<ProtectRuleSampleDTM> Samples { get; init; }

    /// <summary>
    /// Gets or sets the total number of times this rule was executed for the metric period
    /// </summary>
    [DataMember(Name = "total")]
    public int Total { get; set; }

    /// <summary>
    /// Gets or sets the time of the first event seen for this rule.
    /// </summary>
    public DateTime StartTime { get; set; }
}
