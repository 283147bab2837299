/*
 * Key-value string pair used in EventDTM.Properties, under protobuf tags 1 and 2. The constructor
 * sets both to empty strings, so neither is null on a new instance.
 */
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class EventPropertyDTM
    {
        public EventPropertyDTM()
        {
            Key = "";
            Value = "";
        }

        [DataMember(Name = "key")]
        [ProtoMember(1)]
        public string Key { get; set; }

        [DataMember(Name = "value")]
        [ProtoMember(2)]
        public string Value { get; set; }
    }
}
