/*
 * Data contract for an application-create request. Each property is serialized under the
 * snake_case name in its DataMember attribute, for example SessionId as "session_id".
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class AppCreateRequestJson
    {
        [DataMember(Name = "group")]
        public string Group { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "tags")]
        public string Tags { get; set; }

        [DataMember(Name = "metadata")]
        public string Metadata { get; set; }

        [DataMember(Name = "session_id")]
        public string SessionId { get; set; }

        [DataMember(Name = "session_metadata")]
        public string SessionMetadata { get; set; }
    }
}
