/*
 * Serializable record for one XSS match: the evidence text, its start position and an offset, each
 * under the key named in its DataMember attribute.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public record XSSMatchDTM
    {
        [DataMember(Name = "evidenceStart")]
        public int EvidenceStart { get; set; }

        [DataMember(Name = "evidence")]
        public string Evidence { get; set; }

        [DataMember(Name = "offset")]
        public int Offset { get; set; }
    }
}
