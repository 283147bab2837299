/*
 * Data contract holding an IP string and a uuid string, serialized under the keys "ip" and "uuid".
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class IPDenylistDetailsDTM
    {
        [DataMember(Name = "ip")]
        public string Ip { get; set; }

        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }
    }
}
