/*
 * Data contract that reports attacker activity together with the time it was sent, under the names
 * attackers and sent.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class DefendActivity
    {
        [DataMember(Name = "attackers")]
        public List<AttackerActivity> Attackers { get; set; }

        [DataMember(Name = "sent")]
        public System.DateTime Sent { get; set; }
    }
}
