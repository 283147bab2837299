using System;
#if NETCOREAPP3_0 || NETSTANDARD2_0
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#endif

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    /// <summary>
    /// Contains activity details on a per rule basis for the given attacker
    /// </summary>
    [DataContract]
    public class ProtectionRuleActivity
    {
        /// <summary>
        /// Represents ineffective attack details type
        /// </summary>
        [DataMember(Name = "ineffective")]
        public required RuleEventsDTM Ineffective { get; init; }

        /// <summary>
        /// Represents blocked attack details type
        /// </summary>
        [DataMember(Name = "blocked")]
        public required RuleEventsDTM Blocked { get; init; }
        
        /// <summary>
        /// Represents Exploited attack details type
        /// </summary>
        [DataMember(Name = "exploited")]
        public required RuleEventsDTM Exploited { get; init; }

        /// <summary>
        /// Represents Suspicious attack details type
        /// </summary>
        [DataMember(Name = "suspicious")]
        public required RuleEventsDTM Suspicious { get; init; }

        /// <summary>
        /// Represents BlockedAtPerimeter attack details type
        /// </summary>
        [DataMember(Name = "blockedAtPerimeter")]
        public required RuleEventsDTM BlockedAtPerimeter { get; init; }

        /// <summary>
        /// Represents the date and time of first rule event
        /// </summary>
        [DataMember(Name = "startTime")]
        public required DateTime StartTime { get; init; }
    }
}
