/*
 * Wraps the possible controls under the possible_controls key; the field starts null, not as an
 * empty list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.PossibleSecurityControls
{
    [DataContract]
    public class PossibleSecurityControlReportDTM
    {
        [DataMember(Name = "possible_controls")]
        public List<PossibleSecurityControlDTM> Controls;
    }
}
