/*
 * Models one IP filter entry, with a name, a uuid, an ip string and an optional expiry, each bound
 * to its lowercase JSON key.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class IPFilter
    {
        /// <summary>
        /// Stored as a nullable decimal, so a missing key leaves it null and fractional numbers are
        /// accepted.
        /// </summary>
        private decimal? expires;
        private string ip;
        private string name;
        private string uuid;

        // expires
        [JsonProperty("expires")]
        public decimal? Expires { get => expires; set => expires = value; }

        // ip
        [JsonProperty("ip")]
        public string Ip { get => ip; set => ip = value; }

        // name
        [JsonProperty("name")]
        public string Name { get => name; set => name = value; }

        // uuid
        [JsonProperty("uuid")]
        public string Uuid { get => uuid; set => uuid = value; }
    }
}
