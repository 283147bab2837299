using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

/// <summary>
/// Top-level protect report: attackers grouped by source, and the time the report was sent.
/// </summary>
[DataContract]
public class ProtectActivity
{
    /// <summary>
    /// Gets or sets is the list of attackers that have generated ADR metrics.
    /// </summary>
    [DataMember(Name = "attackers")]
    public List<AttackerActivity> Attackers { get; set; }

    [DataMember(Name = "sent")]
    public System.DateTime Sent { get; set; }
}
