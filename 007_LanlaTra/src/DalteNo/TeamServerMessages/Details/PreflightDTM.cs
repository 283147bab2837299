/*
 * Data contract that groups a list of preflight messages with one tags string for serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class PreflightDTM
    {
        /// <summary>
        /// Tags starts as an empty string, not null, while Messages stays null until it is
        /// assigned.
        /// </summary>
        public PreflightDTM() => Tags = string.Empty;

        [DataMember(Name = "messages")] public List<PreflightMessageDTM> Messages { get; set; }

        [DataMember(Name = "tags")] public string Tags { get; set; }
    }
}
