/*
 * Extends the shared exclusion contract with a list of strings serialized under the JSON key
 * "blacklist", next to the fields inherited from Exclusion.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    public class CodeExclusion : Exclusion {

        /// <summary>
        /// Starts null until it is set or filled by deserialization.
        /// </summary>
        private List<string> blacklist;

        /// <summary>
        /// Gets or sets Code_Excludeblacklist
        /// </summary>
            [JsonProperty(PropertyName = "blacklist")]
        public List<string> Blacklist {
            get { return this.blacklist; }

            set { this.blacklist = value; }
        }
    }
}
