/*
 * Adds a single string, serialized as "type", to the fields inherited from the base exclusion.
 */
using System;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class InputExclusion : Exclusion
    {
        private string type;

        // type
        [JsonProperty("type")]
        public string Type { get => type; set => type = value; }
    }
}
