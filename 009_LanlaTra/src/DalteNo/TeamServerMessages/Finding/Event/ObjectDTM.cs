/*
 * Captures one object seen in an event: whether it is tracked, an integer hash, its string value
 * and the taint ranges over that value.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class ObjectDTM
    {
        [ProtoMember(1)]
        [DataMember(Name = "tracked")]
        public Boolean Tracked { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "hash")]
        public int Hash { get; set; }

        [ProtoMember(3)]
        [DataMember(Name = "value")]
        public string Value { get; set; }

        [ProtoMember(4)]
        [DataMember(Name = "ranges")]
        public List<EventTaintRangeDTM> Ranges { get; set; }

        /// CTor
        public ObjectDTM()
        {
            // Value starts empty and Ranges starts as an empty list, so a new object has no taint
            // ranges and callers can append to it directly.
            this.Value = "";
            this.Ranges = new List<EventTaintRangeDTM>();
        }
    }
}
