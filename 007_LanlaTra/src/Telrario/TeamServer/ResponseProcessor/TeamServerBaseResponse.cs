/*
 * Data-contract shape for a reply carrying a nullable "success" flag and a "messages" list of
 * strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Telrario.TeamServer.ResponseProcessor
{
    [DataContract]
    public class TeamServerBaseResponse
    {
        [DataMember(Name = "success")]
        public bool? Success { get; set; }
        [DataMember(Name = "messages")]
        public IList<string> Messages { get; set; }
    }
}
