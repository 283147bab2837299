using System.Runtime.Serialization;
using System.Xml.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace DalteNo.TeamServerMessages.Details
{
    /// <summary>
    /// Where an input breaks out of its place in a SQL query: the query, the injected range and the input's boundaries.
    /// </summary>
    [DataContract]
    public record SqlInjectionDetailsDTM
    {
        public SqlInjectionDetailsDTM(string query)
        {
            Query = query;
        }

        [DataMember(Name = "query")]
        public string Query { get; set; }

        [DataMember(Name = "start")]
        public int Start { get; set; }

        [DataMember(Name = "end")]
        public int End { get; set; }

        [DataMember(Name = "boundaryOverrunIndex")]
        public int BoundaryOverrunIndex { get; set; }

        [DataMember(Name = "inputBoundaryIndex")]
        public int InputBoundaryIndex { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public UserInputDTM Input { get; set; }
    }
}
