/*
 * Wire models: an optional enable flag and a property-less body type.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
    public class AssessRule
    {
        [JsonProperty("enable")]
        public bool? Enable { get; set; }
    }

    public class EmptyRequestBody
    {
    }
}
