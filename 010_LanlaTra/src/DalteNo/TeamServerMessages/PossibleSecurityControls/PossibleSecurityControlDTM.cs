/*
 * Reports one API as a possible security control, with its control type and traits; Signature is
 * written under the key api.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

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

        /// <summary>
        /// ParameterIndex is omitted by data-contract serialization but opted in for Json.NET
        /// through JsonProperty.
        /// </summary>
        [JsonProperty]
        [IgnoreDataMember]
        public int ParameterIndex { get; set; }
    }
}
