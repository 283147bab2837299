/*
 * Data contracts for reporting candidate security-control APIs, sent as a list under
 * "possible_controls".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class PossibleSecurityControlReportDTM
    {
        /// <summary>
        /// A public field rather than a property; DataMember serializes it the same way.
        /// </summary>
        [DataMember(Name = "possible_controls")]
        public List<PossibleSecurityControlDTM> Controls;
    }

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
        /// IgnoreDataMember keeps this out of data-contract serialization, while JsonProperty marks
        /// it for Json.NET.
        /// </summary>
        [JsonProperty]
        [IgnoreDataMember]
        public int ParameterIndex { get; set; }
    }
}
