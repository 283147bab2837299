/*
 * Pairs an IP address string with a uuid string, serialized as the "ip" and "uuid" data-contract
 * keys.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class IPBlacklistDetailsDTM
    {
        [DataMember(Name = "ip")]
        public string Ip { get; set; }
        
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }
    }
}
