/*
 * Maps an inventory transfer object onto a JSON-serializable form: it copies the session id and
 * turns each route mapping into a DiscoveredRoute.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.SensorsMessages;
using Newtonsoft.Json;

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
            // A null route list becomes an empty list, so Routes is never null after construction.
            Routes = model.Routes?.Select(mapping => new DiscoveredRoute(mapping.Signature, mapping.Verb, mapping.Url))
                                  .ToList()
                                 ?? new List<DiscoveredRoute>();
        }
    }
}
