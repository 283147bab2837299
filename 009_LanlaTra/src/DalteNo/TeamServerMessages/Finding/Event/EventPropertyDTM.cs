/*
 * A key/value string pair for an event's properties list. A newly constructed property holds two
 * empty strings rather than nulls.
 */
using ProtoBuf;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class EventPropertyDTM
    {
        [ProtoMember(1)]
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "value")]
        public string Value { get; set; }

        public EventPropertyDTM()
        {
            this.Key = "";
            this.Value = "";
        }
    }
}
