/*
 * Enable is nullable, so a missing enable key reads as null, which stays distinct from false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class AssessRule
    {
        [JsonProperty("enable")]
        public bool? Enable { get; set; }
    }
}
