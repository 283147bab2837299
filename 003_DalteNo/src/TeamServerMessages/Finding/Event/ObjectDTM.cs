/*
 * Serializable snapshot of an object in an event: a tracked flag, an integer hash, a string value
 * and its taint ranges. Protobuf tags are 1 to 4.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class ObjectDTM
    {
        /// <summary>
        /// Value starts as "" and Ranges as an empty list, so both are non-null on a new instance.
        /// </summary>
        public ObjectDTM()
        {
            Value = "";
            Ranges = new List<EventTaintRangeDTM>();
        }

        [DataMember(Name = "tracked")]
        [ProtoMember(1)]
        public bool Tracked { get; set; }

        [DataMember(Name = "hash")]
        [ProtoMember(2)]
        public int Hash { get; set; }

        [DataMember(Name = "value")]
        [ProtoMember(3)]
        public string Value { get; set; }
            
        [DataMember(Name = "ranges")]
        [ProtoMember(4)]
        public List<EventTaintRangeDTM> Ranges { get; set; }   
    }
}
