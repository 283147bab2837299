/*
 * Converts an ObservedRouteDTO into the JSON body that RouteObserved posts, with each field bound
 * to a snake_case key through JsonProperty.
 */
using DalteNo.SensorsMessages;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ObservedRoute
    {
        public ObservedRoute(ObservedRouteDTO model)
        {
            SessionId = model.SessionId;
            // A null Sources on the DTO becomes an empty list, so a body built here carries an
            // empty sources array rather than null; each source is wrapped in a new EventSource.
            Sources = model.Sources?.Select(x => new EventSource(x))?.ToList() ?? new List<EventSource>();
            Signature = model.Signature;
            Verb = model.Verb;
            Url = model.Url;
        }

        [JsonProperty("session_id")]
        public string SessionId { get; set; }

        [JsonProperty("sources")]
        public List<EventSource> Sources { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }

        [JsonProperty("verb")]
        public string Verb { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
