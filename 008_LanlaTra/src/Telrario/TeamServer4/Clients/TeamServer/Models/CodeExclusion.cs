using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Code exclusion; adds a blacklist of strings to the shared exclusion fields.
    /// </summary>
    public class CodeExclusion : Exclusion
    {
        private List<string> blacklist = null;

        /// <summary>
        /// Return the exclusion blacklist
        /// </summary>
        /// <value>Return the exclusion blacklist</value>
        [JsonProperty("blacklist")]
        public List<string> Blacklist { get { return blacklist; } set { blacklist = value; } }
    }

}
