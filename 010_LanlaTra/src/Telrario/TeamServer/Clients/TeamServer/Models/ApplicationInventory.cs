/*
 * Wire models for the application inventory POST: a session id plus the list of discovered routes,
 * each a signature, HTTP verb and URL, under snake_case JSON names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
    public class ApplicationInventory
    {
        [JsonProperty("session_id")]
        public required string SessionId { get; init; }
        
        [JsonProperty("routes")]
        public required List<DiscoveredRoute> Routes { get; init; }
    }

    public class DiscoveredRoute
    {
        [JsonProperty("signature")]
        public required string Signature { get; init; }

        [JsonProperty("verb")]
        public required string Verb { get; init; }

        [JsonProperty("url")]
        public required string Url { get; init; }
    }
}
