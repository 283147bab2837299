/*
 * Converts an observed route DTO from the sensor messages into a JSON model with the session id,
 * sources, signature, verb and url. Each source DTO is converted through the EventSource
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.SensorsMessages;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ObservedRoute
    {
        private string sessionId;
        private List<EventSource> sources;
        private string signature;
        private string verb;
        private string url;
        
        public ObservedRoute(ObservedRouteDTO model){
            this.SessionId = model.SessionId;
            // A null Sources list becomes an empty list, so sources serializes as an empty array
            // instead of null. For example, a list of three DTOs gives three EventSource objects
            // in the same order.
            this.Sources = model.Sources?.Select(x => new EventSource(x))?.ToList() ?? new List<EventSource>();
            this.Signature = model.Signature;
            this.Verb = model.Verb;
            this.Url = model.Url;
        }

        // session_id
        [JsonProperty("session_id")]
        public string SessionId { get => sessionId; set => sessionId = value; }

        // sources
        [JsonProperty("sources")]
        public List<EventSource> Sources { get => sources; set => sources = value; }

        // signature
        [JsonProperty("signature")]
        public string Signature { get => signature; set => signature = value; }

        // verb
        [JsonProperty("verb")]
        public string Verb { get => verb; set => verb = value; }

        // url
        [JsonProperty("url")]
        public string Url { get => url; set => url = value; }
    }
}
