/*
 * A JSON wrapper whose possible_controls field is a list of PossibleSecurityControlDTM entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class PossibleSecurityControlReportDTM
    {
        [DataMember(Name = "possible_controls")]
        public List<PossibleSecurityControlDTM> Controls;
    }
}
