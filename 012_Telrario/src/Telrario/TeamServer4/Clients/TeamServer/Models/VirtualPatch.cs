/*
 * Maps a virtual patch: name, key and uuid, plus three condition lists for headers, parameters and
 * URLs, all built from the same condition shape.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class VirtualPatch
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("headers")]
        public List<VirtualPatchCondition> Headers { get; set; }

        [JsonProperty("parameters")]
        public List<VirtualPatchCondition> Parameters { get; set; }

        [JsonProperty("urls")]
        public List<VirtualPatchCondition> Urls { get; set; }
    }

    public class VirtualPatchCondition
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("input_type")]
        public string InputType { get; set; }

        /// <summary>
        /// InputType and Evaluation are free strings; nothing here limits them to a fixed set of
        /// values.
        /// </summary>
        [JsonProperty("evaluation")]
        public string Evaluation { get; set; }
    }
}
