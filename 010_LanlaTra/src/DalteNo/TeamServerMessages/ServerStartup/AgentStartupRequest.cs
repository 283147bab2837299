/*
 * Startup request with the agent version, a nullable environment and one tags string, each
 * serialized under its own key.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup {
    [DataContract]
    public class AgentStartupRequest {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "environment")]
        public ServerEnvironment? Environment { get; set; }


        [DataMember(Name = "tags")]
        public string Tags { get; set; }
    }
}
