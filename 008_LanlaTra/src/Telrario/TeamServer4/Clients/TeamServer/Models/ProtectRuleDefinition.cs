using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// A single keyword or pattern entry. CaseSensitive and Score are nullable, so a missing value
    /// stays null rather than becoming false or zero.
    /// </summary>
    public class ProtectRuleDefinition
    {
        private string id = null;
        private string value = null;
        private bool? caseSensitive = null;
        private int? score = null;

        /// <summary>
        /// Return the id
        /// </summary>
        /// <value>Return the id</value>
        [JsonProperty("id")]
        public string Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Return the value
        /// </summary>
        /// <value>Return the value</value>
        [JsonProperty("value")]
        public string Value { get { return value; } set { this.value = value; } }

        /// <summary>
        /// Gets or Sets CaseSensitive
        /// </summary>
        [JsonProperty("case_sensitive")]
        public bool? CaseSensitive { get { return caseSensitive; } set { caseSensitive = value; } }

        /// <summary>
        /// Return the score
        /// </summary>
        /// <value>Return the score</value>
        [JsonProperty("score")]
        public int? Score { get { return score; } set { score = value; } }
    }

}
