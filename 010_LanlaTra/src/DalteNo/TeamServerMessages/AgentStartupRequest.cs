/*
 * Data contract for an agent startup request, carrying the version, an optional server environment
 * and one tags string under lowercase wire names.
 */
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
