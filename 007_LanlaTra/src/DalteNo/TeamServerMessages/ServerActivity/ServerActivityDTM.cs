/*
 * Data contract that holds a "defend" activity object and a "lastUpdate" number in milliseconds.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerActivity
{
    [DataContract]
    public class ServerActivityDTM
    {
        [DataMember(Name = "defend")]
        public ServerProtectActivityDTM Protect { get; set; }

        [DataMember(Name = "lastUpdate")]
        public long MillisecondsSinceLastUpdate { get; set; }
    }
}
