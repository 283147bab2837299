using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    /// <summary>
    /// A reflected XSS vector and the places it was found.
    /// </summary>
    [DataContract]
    public record XSSDetailsDTM
    {
        [DataMember(Name = "input")]
        public string Input { get; set; }

        [DataMember(Name = "matches")]
        public List<XSSMatchDTM> Matches { get; set; }
    }
}
