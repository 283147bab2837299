using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerActivity {

    /// <summary>
    /// Protect activity since last update.
    /// </summary>
    [DataContract]
    public class ServerProtectActivityDTM {
        /// <summary>
        /// Count per enhancer id since last update.
        /// </summary>
        [DataMember(Name = "logEnhancers")]
        public Dictionary<long, int> LogEnhancers { get; set; }
    }
}
