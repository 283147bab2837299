/*
 * Body of the route-observed POST: the same signature, verb and URL as a DiscoveredRoute, plus the
 * session id and the event sources seen on that route.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
    public class ObservedRoute
    {
        [JsonProperty("session_id")]
        public required string SessionId { get; init; }

        [JsonProperty("sources")]
        public required IReadOnlyCollection<EventSource> Sources { get; init; }

        [JsonProperty("signature")]
        public required string Signature { get; init; }

        [JsonProperty("verb")]
        public required string Verb { get; init; }

        [JsonProperty("url")]
        public required string Url { get; init; }
    }
}
