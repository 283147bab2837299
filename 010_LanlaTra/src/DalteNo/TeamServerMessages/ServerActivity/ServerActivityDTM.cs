using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerActivity {

    /// <summary>
    /// Data Transfer Message class for sending a HTTP activity (Protect, Trace or Session data) to the Team Server.
    /// </summary>
    [DataContract]
    public class ServerActivityDTM {
        /// <summary>
        /// Number of milliseconds since last update.
        /// </summary>
        [DataMember(Name = "lastUpdate")]
        public long MillisecondsSinceLastUpdate { get; set; }

        /// <summary>
        /// Protect activity since last update.
        /// </summary>
        [DataMember(Name = "defend")]
        public ServerProtectActivityDTM Protect { get; set; }
    }


}
