/*
 * Maps an ApplicationInventoryDTO into a JSON-serializable model with snake_case property names.
 * The session id is copied as is, and each DTO route becomes a DiscoveredRoute holding its
 * signature, verb and url.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

using DalteNo.SensorsMessages;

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
            // A DTO with a null route list gets an empty list rather than null, so the serialized
            // routes field is an empty array instead of null.
            Routes = model.Routes?.Select(i => new DiscoveredRoute(i.Signature, i.Verb, i.Url)).ToList() ?? new List<DiscoveredRoute>();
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
