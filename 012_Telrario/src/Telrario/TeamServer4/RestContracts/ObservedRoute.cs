using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using DalteNo.SensorsMessages;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    /// <summary>
    /// Observed route reported to the server, built from an ObservedRouteDTO.
    /// </summary>
    public class ObservedRoute {

        private string sessionId;

        /// <summary>
        /// Gets or sets Obsrvd_Route_Session_Id
        /// </summary>
        /// <remarks>
        /// Associated session ID for this route
        /// </remarks>
            [JsonProperty(PropertyName = "session_id")]
        public string SessionId {
            get { return this.sessionId; }

            set { this.sessionId = value; }
        }

        private List<EventSource> sources;

        /// <summary>
        /// Gets or sets Obsrvd_Route_Sources
        /// </summary>
        /// <remarks>
        /// List of observed sources for input vectors that were tracked back to this route
        /// </remarks>
            [JsonProperty(PropertyName = "sources")]
        public List<EventSource> Sources {
            get { return this.sources; }

            set { this.sources = value; }
        }

        private string signature;

        /// <summary>
        /// Gets or sets Obsrvd_Route_Signature
        /// </summary>
        /// <remarks>
        /// Code signature for reported route
        /// </remarks>
            [JsonProperty(PropertyName = "signature")]
        public string Signature {
            get { return this.signature; }

            set { this.signature = value; }
        }

        private string verb;

        /// <summary>
        /// Gets or sets Obsrvd_Route_Verb
        /// </summary>
        /// <remarks>
        /// HTTP verb used in URL request
        /// </remarks>
            [JsonProperty(PropertyName = "verb")]
        public string Verb {
            get { return this.verb; }

            set { this.verb = value; }
        }

        private string url;

        /// <summary>
        /// Gets or sets Obsrvd_Route_Url
        /// </summary>
        /// <remarks>
        /// URL for reported route
        /// </remarks>
            [JsonProperty(PropertyName = "url")]
        public string Url {
            get { return this.url; }

            set { this.url = value; }
        }

        /// <summary>
        /// The model must be non-null. Only Sources is given a null fallback. The other fields copy
        /// nulls straight through.
        /// </summary>
        public ObservedRoute(ObservedRouteDTO model) {
            this.SessionId = model.SessionId;
            // A null DTO source list becomes an empty list, so Sources is never null after
            // construction and serializes as [] instead of null. Each element goes through
            // EventSource, so a null element in the DTO list would throw there.
            this.Sources = model.Sources?.Select(s => new EventSource(s)).ToList() ?? new List<EventSource>();
            this.Signature = model.Signature;
            this.Verb = model.Verb;
            this.Url = model.Url;
        }
    }
}
