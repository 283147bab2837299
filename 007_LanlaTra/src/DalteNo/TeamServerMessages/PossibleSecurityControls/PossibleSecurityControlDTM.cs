/*
 * One candidate security control, made of its API signature (sent as "api"), a control type and an
 * integer of traits. ParameterIndex travels only through Newtonsoft.Json, not through the data
 * contract.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.PossibleSecurityControls
{
    [DataContract]
    public class PossibleSecurityControlDTM
    {
        [DataMember(Name = "api")]
        public string Signature { get; set; }

        [DataMember(Name = "type")]
        public PotentialSecurityControlType ControlType { get; set; }

        [DataMember(Name = "traits")]
        public int Traits { get; set; }

        [JsonProperty]
        [IgnoreDataMember]
        public int ParameterIndex { get; set; }
    }
}
