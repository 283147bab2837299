/*
 * JSON activity payload: a protect section, written under "defend", with a long-to-int map, plus
 * elapsed milliseconds written as lastUpdate.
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
