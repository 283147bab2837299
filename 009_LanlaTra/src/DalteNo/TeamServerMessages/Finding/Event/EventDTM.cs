/*
 * Defines one recorded event that can be written by protobuf-net, by the data-contract serializers
 * and by binary serialization. An event holds an action and type, a timestamp, a thread, a source
 * and a target. It also holds the object, arguments and return value, a stack, a signature,
 * properties, taint ranges, origin sources and parent object ids. The nested ObjectDTM, StackDTM,
 * EventSignatureDTM, EventPropertyDTM, EventTaintRangeDTM, EventSourceDTM and ParentObjectIdDTM
 * types form the rest of the message tree.
 */
using DalteNo.Policy;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    [Serializable]
    public class EventDTM
    {
        /// <summary>
        /// The ProtoMember numbers 1 to 21 are protobuf field tags and are separate from the
        /// DataMember key names. Changing or reusing a tag changes the binary format, so old and
        /// new payloads stop matching.
        /// </summary>
        [ProtoMember(1)]
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "type")]
        public SensorEventType Type { get; set; }

        [ProtoMember(3)]
        [DataMember(Name = "time")]
        public long Time { get; set; }

        [ProtoMember(4)]
        [DataMember(Name = "thread")]
        public string Thread { get; set; }

        [ProtoMember(5)]
        [DataMember(Name = "source")]
        public string Source { get; set; }

        [ProtoMember(6)]
        [DataMember(Name = "target")]
        public string Target { get; set; }

        [ProtoMember(7)]
        [DataMember(Name = "object")]
        public ObjectDTM Object { get; set; }

        [ProtoMember(8)]
        [DataMember(Name = "args")]
        public List<ObjectDTM> Args { get; set; }

        [ProtoMember(9)]
        [DataMember(Name = "ret")]
        public ObjectDTM Ret { get; set; }

        [ProtoMember(10)]
        [DataMember(Name = "stack")]
        public List<StackDTM> Stack { get; set; }

        [ProtoMember(11)]
        [DataMember(Name = "fieldName")]
        public string FieldName { get; set; }

        [ProtoMember(12)]
        [DataMember(Name = "context")]
        public string Context { get; set; }

        [ProtoMember(13)]
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [ProtoMember(14)]
        [DataMember(Name = "properties")]
        public List<EventPropertyDTM> Properties { get; set; }

        [ProtoMember(15)]
        [DataMember(Name = "summary")]
        public Boolean Summary { get; set; }

        [ProtoMember(16)]
        [DataMember(Name = "bitset")]
        public string Bitset { get; set; }

        [ProtoMember(17)]
        [DataMember(Name = "signature")]
        public EventSignatureDTM Signature { get; set; }

        [ProtoMember(18)]
        [DataMember(Name = "taintRanges")]
        public List<EventTaintRangeDTM> TaintRanges { get; set; }

        /// <summary>
        /// ObjectId is a long that starts at 0, because the constructor does not set it.
        /// </summary>
        [ProtoMember(19)]
        [DataMember(Name = "objectId")]
        public long ObjectId { get; set; }

        [ProtoMember(20)]
        [DataMember(Name = "eventSources")]
        public List<EventSourceDTM> EventSources { get; set; }

        /// <summary>
        /// Parent ids are wrapped one per ParentObjectIdDTM message rather than kept as a plain
        /// list of longs.
        /// </summary>
        [ProtoMember(21)]
        [DataMember(Name = "parentObjectIds")]
        public List<ParentObjectIdDTM> ParentObjectIds { get; set; }

        /// CTor
        public EventDTM()
        {
            // Every list starts empty, so callers can add stack frames, arguments, properties,
            // ranges, sources and parent ids without a null check. Thread starts as an empty
            // string. Action, Source, Target, Object, Ret, Signature and the remaining strings
            // stay null until set.
            this.Stack = new List<StackDTM>();
            this.Thread = "";
            this.Args = new List<ObjectDTM>();
            this.Properties = new List<EventPropertyDTM>();
            this.TaintRanges = new List<EventTaintRangeDTM>();
            this.EventSources = new List<EventSourceDTM>();
            this.ParentObjectIds = new List<ParentObjectIdDTM>();
        }
    }
}
