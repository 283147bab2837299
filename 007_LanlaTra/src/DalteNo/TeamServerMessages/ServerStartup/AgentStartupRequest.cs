/*
 * Startup message holding a version, optional tags and an environment. The environment is
 * nullable, so it can be left unset.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public class AgentStartupRequest
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "environment")]
        public ServerEnvironment? Environment { get; set; }

        [DataMember(Name = "tags")]
        public string Tags { get; set; }
    }
}
