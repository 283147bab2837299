/*
 * Holds environment, tags and version as plain strings; tags is a single string, not a list.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerStartup
    {
        [JsonProperty("environment")]
        public string Environment { get; set; }

        [JsonProperty("tags")]
        public string Tags { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
