/*
 * Base shape for exclusions, serialized with the name, modes, assess_rules and protect_rules keys.
 * CodeExclusion and InputExclusion derive from it, so their JSON carries these keys too.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class Exclusion
    {
        private string name;
        /// <summary>
        /// Nothing here initializes the lists, so each stays null until it is set or deserialized.
        /// </summary>
        private List<string> modes;
        private List<string> assessRules;
        private List<string> protectRules;

        // name
        [JsonProperty("name")]
        public string Name { get => name; set => name = value; }

        // modes
        [JsonProperty("modes")]
        public List<string> Modes { get => modes; set => modes = value; }

        // assess_rules
        [JsonProperty("assess_rules")]
        public List<string> AssessRules { get => assessRules; set => assessRules = value; }

        // protect_rules
        [JsonProperty("protect_rules")]
        public List<string> ProtectRules { get => protectRules; set => protectRules = value; }
    }
}
