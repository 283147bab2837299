/*
 * One recorded event, serialized both as a data contract and with protobuf. Each property has a
 * fixed protobuf tag from 1 to 21, and existing encoded data is read by tag, so a tag must not be
 * renumbered or reused. The constructor makes every list empty and Thread an empty string, so a
 * new event serializes those members as empty values rather than null. Object, Ret, Signature and
 * the remaining strings stay null until set.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy;
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Details;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [DataContract()]
    [Serializable()]
    [ProtoContract]
    public class EventDTM
    {
        /// <summary>
        /// The seven collections and Thread are set here. Without this, Add calls on Stack, Args or
        /// the other lists would fail on a new instance.
        /// </summary>
        public EventDTM()
        {
            Stack = new List<StackDTM>();
            Thread = "";
            Args = new List<ObjectDTM>();
            Properties = new List<EventPropertyDTM>();
            TaintRanges = new List<EventTaintRangeDTM>();
            EventSources = new List<EventSourceDTM>();
            ParentObjectIds = new List<ParentObjectIdDTM>();
        }

        [DataMember(Name = "action")]
        [ProtoMember(1)]
        public string Action { get; set; }

        [DataMember(Name = "type")]
        [ProtoMember(2)]
        public SensorEventType Type { get; set; }

        [DataMember(Name = "time")]
        [ProtoMember(3)]
        public long Time { get; set; }

        [DataMember(Name = "thread")]
        [ProtoMember(4)]
        public string Thread { get; set; }

        [DataMember(Name = "source")]
        [ProtoMember(5)]
        public string Source { get; set; }

        [DataMember(Name = "target")]
        [ProtoMember(6)]
        public string Target { get; set; }

        /// <summary>
        /// Object, Args and Ret all use ObjectDTM, so they share the same tracked/hash/value/ranges
        /// shape.
        /// </summary>
        [DataMember(Name = "object")]
        [ProtoMember(7)]
        public ObjectDTM Object { get; set; }

        [DataMember(Name = "args")]
        [ProtoMember(8)]
        public List<ObjectDTM> Args { get; set; }

        [DataMember(Name = "ret")]
        [ProtoMember(9)]
        public ObjectDTM Ret { get; set; }

        [DataMember(Name = "stack")]
        [ProtoMember(10)]
        public List<StackDTM> Stack { get; set; }

        [DataMember(Name = "fieldName")]
        [ProtoMember(11)]
        public string FieldName { get; set; }

        [DataMember(Name = "context")]
        [ProtoMember(12)]
        public string Context { get; set; }

        [DataMember(Name = "code")]
        [ProtoMember(13)]
        public string Code { get; set; }

        [DataMember(Name = "properties")]
        [ProtoMember(14)]
        public List<EventPropertyDTM> Properties { get; set; }

        [DataMember(Name = "summary")]
        [ProtoMember(15)]
        public bool Summary { get; set; }

        [DataMember(Name = "bitset")]
        [ProtoMember(16)]
        public string Bitset { get; set; }

        /// <summary>
        /// Left null by the constructor, unlike the lists around it.
        /// </summary>
        [DataMember(Name = "signature")]
        [ProtoMember(17)]
        public EventSignatureDTM Signature { get; set; }

        [DataMember(Name = "taintRanges")]
        [ProtoMember(18)]
        public List<EventTaintRangeDTM> TaintRanges { get; set; }

        /// <summary>
        /// A 64-bit id, the same type as the Id of each ParentObjectIdDTM in ParentObjectIds.
        /// </summary>
        [DataMember(Name = "objectId")]
        [ProtoMember(19)]
        public Int64 ObjectId { get; set; }

        [DataMember(Name = "eventSources")]
        [ProtoMember(20)]
        public List<EventSourceDTM> EventSources { get; set; }

        [DataMember(Name = "parentObjectIds")]
        [ProtoMember(21)]
        public List<ParentObjectIdDTM> ParentObjectIds { get; set; }

    }
}
