#nullable enable
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

/// <summary>
/// This defines the common fields present for all agent rule types
/// </summary>
[DataContract]
public class ProtectRuleSampleDTM
{
    /// <summary>
    /// Gets or sets whether this particular use-case was blocked.
    /// </summary>
    [DataMember(Name = "blocked")]
    public bool Blocked { get; set; }

    /// <summary>
    /// Gets or sets the properties associated individually with the rule
    /// </summary>
    [DataMember(Name = "details")]
    public JRaw? Details { get; set; }

    /// <summary>
    /// Input, request, stack and timestamp are all optional. A sample may carry any subset of them.
    /// </summary>
    [DataMember(Name = "input")]
    public UserInputDTM? Input { get; set; }

    [DataMember(Name = "request")]
    public HttpRequestDTM? Request { get; set; }

    /// <summary>
    /// Frames are listed in the order given. An interface type is used here, so deserializing it
    /// needs a concrete list type to be chosen.
    /// </summary>
    [DataMember(Name = "stack")]
    public IReadOnlyList<ProtectionRuleSampleStackTraceElement>? Stack { get; set; }

    [DataMember(Name = "timestamp")]
    public ProtectRuleSampleTimestamp? Timestamp { get; set; }
}
