/*
 * Maps one IP filter entry from JSON; both the protect whitelist and blacklist use it, and an
 * absent expires key leaves Expires null.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class IPFilter
    {
        [JsonProperty("expires")]
        public decimal? Expires { get; set; }

        [JsonProperty("ip")]
        public string Ip { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }
    }
}
