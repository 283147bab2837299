/*
 * Data contract holding two strings, serialized as "ip" and "uuid"; the empty constructor leaves
 * both null.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract()]
    public class IPBlacklistDetailsDTM
    {
        public IPBlacklistDetailsDTM() { }

        [DataMember(Name = "ip")]
        public string Ip { get; set; }

        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }
    }
}
