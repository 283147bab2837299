/*
 * Wraps the list of candidate controls sent as "possible_controls".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.PossibleSecurityControls
{
    [DataContract]
    public class PossibleSecurityControlReportDTM
    {
        /// <summary>
        /// This is a public field with no initializer, so it is null until assigned.
        /// </summary>
        [DataMember(Name = "possible_controls")]
        public List<PossibleSecurityControlDTM> Controls;
    }
}
