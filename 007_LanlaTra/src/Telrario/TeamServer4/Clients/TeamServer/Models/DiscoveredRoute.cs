/*
 * Carries one route's signature, verb and URL under lowercase JSON names; the constructor stores
 * its three arguments as given, with no null or format checks.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class DiscoveredRoute
    {
        [JsonProperty("signature")]
        public string Signature { get; set; }

        [JsonProperty("verb")]
        public string Verb { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        public DiscoveredRoute(string signature, string verb, string url)
        {
            Signature = signature;
            Verb = verb;
            Url = url;
        }
    }
}
