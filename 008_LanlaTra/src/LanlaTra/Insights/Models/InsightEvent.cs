/*
 * Data-contract models for the events of a finding in insight output. InsightEvent holds an
 * event's action, type, time, source, target, signature text and its list of sources.
 * InsightEventSource holds one source's type and name. The DataMember names give the camel-case
 * member names.
 */
using DalteNo.Model;
using DalteNo.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanlaTra.Insights.Models
{
    [DataContract]
    public class InsightEvent
    {
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "type")]
        public SensorEventType Type { get; set; }

        [DataMember(Name = "time")]
        public long Time { get; set; }

        [DataMember(Name = "source")]
        public string Source { get; set; }

        [DataMember(Name = "target")]
        public string Target { get; set; }

        /// <summary>
        /// Holds only the inner Signature string of the finding event's signature object, or null
        /// when that object is absent.
        /// </summary>
        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [DataMember(Name = "eventSources")]
        public List<InsightEventSource> EventSources { get; set; }

    }

    [DataContract]
    public class InsightEventSource
    {
        [DataMember(Name = "sourceType")]
        public string SourceType { get; set; }
        [DataMember(Name = "sourceName")]
        public string SourceName { get; set; }
    }
}
