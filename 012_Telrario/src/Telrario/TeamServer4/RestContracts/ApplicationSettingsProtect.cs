/*
 * Holds the per-rule settings object and a list of virtual patches, bound to hyphenated JSON keys
 * by Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.RestContracts
{
    public class ApplicationSettingsProtect
    {
        [JsonProperty("rules")]
        public ApplicationSettingsProtectRules Rules { get; set; }

        [JsonProperty("virtual-patches")]
        public List<VirtualPatch> VirtualPatches { get; set; }
    }
}
