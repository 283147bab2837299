using System;
using System.Collections.Generic;

#if NETCOREAPP3_0 || NETSTANDARD2_0
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
#endif

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    /// <summary>
    /// RulesEvents
    /// </summary>
    [DataContract]
    public class RuleEventsDTM
    {
        /// <summary>
        /// Samples
        /// </summary>
        [DataMember(Name = "samples")]
        public required List<ProtectRuleSampleDTM> Samples { get; init; }

        /// <summary>
        /// The total number of events
        /// </summary>
        [DataMember(Name = "total")]
        public int Total { get; set; }

        /// <summary>
        /// Timestamp of the first event (if any) that have happened from that rule for the attacker
        /// </summary>
        public DateTime StartTime { get; set; }
    }
}
