/*
 * Holds one attacker's protection-rule activity keyed by rule name. The plain dictionary is the
 * serialized form, and the concurrent dictionary is kept out of XML and Json.NET output. Object
 * initializers must set all three properties.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

[DataContract]
public class AttackerActivity
{
    [DataMember(Name = "source")]
    public required AttackerSource Source { get; set; }

    [DataMember(Name = "protectionRules")]
    public required Dictionary<string, ProtectionRuleActivity> ActivityByRuleDictionary { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    public required ConcurrentDictionary<string, ProtectionRuleActivity> ActivityByRule { get; init; }
}
