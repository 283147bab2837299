using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Base exclusion shape shared by code and input exclusions. Every member is nullable, and a
    /// field absent from the JSON stays null.
    /// </summary>
    public class Exclusion
    {
        private string name = null;
        /// <summary>
        /// Modes and rule lists stay null when the server omits them, so readers must null-check
        /// before iterating.
        /// </summary>
        private List<string> modes = null;
        private List<string> assessRules = null;
        private List<string> protectRules = null;

        /// <summary>
        /// Return the exclusion name
        /// </summary>
        /// <value>Return the exclusion name</value>
        [JsonProperty("name")]
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Return the exclusion modes
        /// </summary>
        /// <value>Return the exclusion modes</value>
        [JsonProperty("modes")]
        public List<string> Modes { get { return modes; } set { modes = value; } }

        /// <summary>
        /// Return the exclusion assessRules
        /// </summary>
        /// <value>Return the exclusion assessRules</value>
        [JsonProperty("assess_rules")]
        public List<string> AssessRules { get { return assessRules; } set { assessRules = value; } }

        /// <summary>
        /// Return the exclusion protectRules
        /// </summary>
        /// <value>Return the exclusion protectRules</value>
        [JsonProperty("protect_rules")]
        public List<string> ProtectRules { get { return protectRules; } set { protectRules = value; } }
    }

}
