/*
 * Converts an application inventory DTO into JSON-serializable models that hold the session id and
 * the discovered routes, each route keeping its signature, HTTP verb and URL.
 */
using DalteNo.SensorsMessages;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationInventory
    {
        [JsonProperty("session_id")]
        public string SessionId { get; set; }
        [JsonProperty("routes")]
        public List<DiscoveredRoute> Routes { get; set; }

        public ApplicationInventory(ApplicationInventoryDTO model)
        {
            SessionId = model.SessionId;
            // A null route list on the DTO becomes an empty list, so Routes is never null and
            // serializes as []; each route's fields are copied one by one.
            Routes = model.Routes?.Select(route => new DiscoveredRoute(route.Signature, route.Verb, route.Url))
                .ToList() ?? new List<DiscoveredRoute>();
        }
    }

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
