/*
 * A data-contract message holding a version string, a nullable ServerEnvironment and a tags
 * string, serialized under the names version, environment and tags.
 */
using static DalteNo.Configuration.Core.Constants;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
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
