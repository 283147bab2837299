using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Masking rule: an id plus the keywords it matches.
    /// </summary>
    public class SensitiveDataRule
    {
        private string id = null;
        private List<string> keywords = null;

        /// <summary>
        /// Return the id
        /// </summary>
        /// <value>Return the id</value>
        [JsonProperty("id")]
        public string Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Return the keywords
        /// </summary>
        /// <value>Return the keywords</value>
        [JsonProperty("keywords")]
        public List<string> Keywords { get { return keywords; } set { keywords = value; } }
    }

}
