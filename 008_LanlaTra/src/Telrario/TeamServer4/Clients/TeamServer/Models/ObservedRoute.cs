using DalteNo.SensorsMessages;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// A request route seen by the agent, with its session, signature, verb, url and the input
    /// sources it read.
    /// </summary>
    public class ObservedRoute
    {
        private string sessionId = null;
        private List<EventSource> sources = null;
        private string signature = null;
        private string verb = null;
        private string url = null;

        /// <summary>
        /// Gets or Sets SessionId
        /// </summary>
        [JsonProperty("session_id")]
        public string SessionId { get => sessionId; set => sessionId = value; }

        /// <summary>
        /// The application sources
        /// </summary>
        /// <value>The application sources</value>
        [JsonProperty("sources")]
        public List<EventSource> Sources { get => sources; set => sources = value; }

        /// <summary>
        /// The signature from request
        /// </summary>
        /// <value>The signature from request</value>
        [JsonProperty("signature")]
        public string Signature { get => signature; set => signature = value; }

        /// <summary>
        /// The verb from request
        /// </summary>
        /// <value>The verb from request</value>
        [JsonProperty("verb")]
        public string Verb { get => verb; set => verb = value; }

        /// <summary>
        /// The url from request
        /// </summary>
        /// <value>The url from request</value>
        [JsonProperty("url")]
        public string Url { get => url; set => url = value; }

        /// <summary>
        /// Copies a route DTO into its JSON shape. A null Sources list becomes an empty list, so
        /// Sources is never null after construction.
        /// </summary>
        public ObservedRoute(ObservedRouteDTO model)
        {
            SessionId = model.SessionId;
            
            // Each source is converted in list order. Without the null fallback, a route with no
            // recorded sources would serialize sources as null.
            Sources = model.Sources?.Select(source => new EventSource(source)).ToList() ?? new List<EventSource>();
            Signature = model.Signature;
            Verb = model.Verb;
            Url = model.Url;
        }

    }
}
