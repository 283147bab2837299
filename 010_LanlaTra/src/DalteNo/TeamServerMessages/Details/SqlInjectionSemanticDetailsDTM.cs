using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    /// <summary>
    /// A query the semantic SQL analysis found dangerous, with the range of the finding.
    /// </summary>
    [DataContract]
    public record SqlInjectionSemanticDetailsDTM
    {
        [DataMember(Name = "query")]
        public string Query { get; set; }

        [DataMember(Name = "start")]
        public int Start { get; set; }

        [DataMember(Name = "end")]
        public int End { get; set; }
    }
}
