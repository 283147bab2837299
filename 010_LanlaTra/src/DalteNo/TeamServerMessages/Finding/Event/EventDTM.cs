/*
 * Carries one recorded event of a finding as a data contract, each property mapped to a fixed wire
 * key by its DataMember name. FindingDTM holds a list of these under its events key, so events are
 * serialized inside a finding. Every collection member and Thread start with an initializer, so a
 * newly constructed event writes empty lists and an empty thread string rather than null. The
 * remaining reference members (Action, Source, Target, Object, Ret, Signature and the other
 * strings) stay null until a caller sets them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Model;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [Serializable]
    [DataContract]
    public class EventDTM
    {
        /// <summary>
        /// Thread defaults to an empty string, while Action, Source and Target default to null.
        /// </summary>
        [DataMember(Name = "thread")]
        public string Thread { get; set; } = "";

        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "args")]
        public List<ObjectDTM> Args { get; set; } = new List<ObjectDTM>();

        [DataMember(Name = "type")]
        public SensorEventType Type { get; set; }

        /// <summary>
        /// Time and ObjectId are plain longs with no initializer, so an event that never sets them
        /// writes 0.
        /// </summary>
        [DataMember(Name = "time")]
        public long Time { get; set; }

        [DataMember(Name = "source")]
        public string Source { get; set; }

        [DataMember(Name = "target")]
        public string Target { get; set; }

        [DataMember(Name = "stack")]
        public List<StackDTM> Stack { get; set; } = new List<StackDTM>();

        [DataMember(Name = "object")]
        public ObjectDTM Object { get; set; }

        [DataMember(Name = "properties")]
        public List<EventPropertyDTM> Properties { get; set; } = new List<EventPropertyDTM>();

        [DataMember(Name = "ret")]
        public ObjectDTM Ret { get; set; }

        [DataMember(Name = "fieldName")]
        public string FieldName { get; set; }

        [DataMember(Name = "context")]
        public string Context { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "summary")]
        public bool Summary { get; set; }

        [DataMember(Name = "taintRanges")]
        public List<EventTaintRangeDTM> TaintRanges { get; set; } = new List<EventTaintRangeDTM>();

        [DataMember(Name = "bitset")]
        public string Bitset { get; set; }

        [DataMember(Name = "eventSources")]
        public List<EventSourceDTM> EventSources { get; set; } = new List<EventSourceDTM>();

        [DataMember(Name = "signature")]
        public EventSignatureDTM Signature { get; set; }

        [DataMember(Name = "objectId")]
        public long ObjectId { get; set; }

        [DataMember(Name = "parentObjectIds")]
        public List<ParentObjectIdDTM> ParentObjectIds { get; set; } = new List<ParentObjectIdDTM>();
    }
}
