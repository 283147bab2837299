/*
 * Extends the base exclusion with a string list under the "blacklist" key, and its JSON also
 * carries every base exclusion key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class CodeExclusion : Exclusion
    {
        private List<string> blacklist;

        //blacklist
        [JsonProperty("blacklist")]
        public List<string> Blacklist { get => blacklist; set => blacklist = value; }
    }
}
