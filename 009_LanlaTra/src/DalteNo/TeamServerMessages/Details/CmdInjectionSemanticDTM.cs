/*
 * Extends the command-injection details with a list of findings, serialized under the "findings"
 * key alongside the inherited command and index members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public record CmdInjectionSemanticDTM : CmdInjectionDetailsDTM
    {
        public CmdInjectionSemanticDTM(string command) : base(command) { }

        [DataMember(Name = "findings")]
        public List<Finding> Findings { get; set; }
    }
}
