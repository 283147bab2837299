/*
 * Holds a single key string, serialized as "key" and under protobuf tag 1; the constructor makes
 * it an empty string rather than null.
 */
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class EventExpressionTypeDTM
    {
        public EventExpressionTypeDTM()
        {
            Key = "";
        }

        [DataMember(Name = "key")]
        [ProtoMember(1)]
        public string Key { get; set; }
    }
}
