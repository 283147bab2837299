/*
 * Data contracts for a server activity message: defend activity, keyed log-enhancer counts and
 * time since last update.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class ServerActivityDTM
    {
        [DataMember(Name = "defend")]
        public ServerProtectActivityDTM Protect { get; set; }

        /// <summary>
        /// The value is a count of milliseconds held in a long.
        /// </summary>
        [DataMember(Name = "lastUpdate")]
        public long MillisecondsSinceLastUpdate { get; set; }
    }

    [DataContract]
    public class ServerProtectActivityDTM
    {
        [DataMember(Name = "logEnhancers")]
        public Dictionary<long, int> LogEnhancers { get; set; }
    }
}
