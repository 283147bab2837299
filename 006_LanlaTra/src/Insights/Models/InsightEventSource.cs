/*
 * One event source's type and name, serialized under the camel-case keys given by DataMember.
 */
using System.Runtime.Serialization;

namespace LanlaTra.Insights.Models
{
    [DataContract]
    public class InsightEventSource
    {
        [DataMember(Name = "sourceType")]
        public string SourceType { get; set; }

        [DataMember(Name = "sourceName")]
        public string SourceName { get; set; }
    }
}
