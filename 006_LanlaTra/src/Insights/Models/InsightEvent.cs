/*
 * Serializable shape of one finding event in an insight record. The DataMember names set the
 * lowercase JSON keys. Signature holds only the signature text, and EventSources lists the event's
 * sources, as filled by the insight writer's mapping.
 */
using DalteNo.Model;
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

        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [DataMember(Name = "eventSources")]
        public List<InsightEventSource> EventSources { get; set; }
    }
}
