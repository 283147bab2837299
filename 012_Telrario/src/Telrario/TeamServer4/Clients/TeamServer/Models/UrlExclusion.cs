/*
 * Adds a URL list and a match strategy string to the Exclusion base type from a sibling models
 * namespace.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Telrario.TeamServer.Clients.TeamServer.Models;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class UrlExclusion : Exclusion
    {
        [JsonProperty("urls")]
        public List<string> Urls { get; set; }

        [JsonProperty("match_strategy")]
        public string MatchStrategy { get; set; }
    }
}
