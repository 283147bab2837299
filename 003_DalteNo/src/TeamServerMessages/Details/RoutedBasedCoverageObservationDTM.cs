using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Details
{
    /// <summary>
    /// One verb and URL seen for a route signature of a RouteBasedCoverageDTM.
    /// </summary>
    [DataContract()]
    [ProtoContract]
    public class RoutedBasedCoverageObservationDTM
    {
        [DataMember(Name = "verb")]
        [ProtoMember(1)]
        public string Verb { get; set; }

        [DataMember(Name = "url")]
        [ProtoMember(2)]
        public string Url { get; set; }
    }
}
