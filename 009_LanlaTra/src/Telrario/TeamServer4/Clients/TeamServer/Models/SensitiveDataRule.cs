/*
 * Pairs a rule id with its keyword strings, serialized as id and keywords; it is the element type
 * of the policy's rules list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class SensitiveDataRule
    {
        private string id;
        private List<string> keywords;

        //id
        [JsonProperty("id")]
        public string Id { get => id; set => id = value; }

        // keywords
        [JsonProperty("keywords")]
        public List<string> Keywords { get => keywords; set => keywords = value; }
    }
}
