using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Custom sanitizer or validator rule: the api it applies to, plus tag and rule id lists.
    /// </summary>
    public class CustomAssessRule
    {
        private string uuid = null;
        private string api = null;
        private List<string> tags = null;
        private List<string> rules = null;

        /// <summary>
        /// Gets or Sets Uuid
        /// </summary>
        [JsonProperty("uuid")]
        public string Uuid { get { return uuid; } set { uuid = value; } }

        /// <summary>
        /// Gets or Sets Api
        /// </summary>
        [JsonProperty("api")]
        public string Api { get { return api; } set { api = value; } }

        /// <summary>
        /// Gets or Sets Tags
        /// </summary>
        [JsonProperty("tags")]
        public List<string> Tags { get { return tags; } set { tags = value; } }

        /// <summary>
        /// Gets or Sets Rules
        /// </summary>
        [JsonProperty("rules")]
        public List<string> Rules { get { return rules; } set { rules = value; } }
    }
}
