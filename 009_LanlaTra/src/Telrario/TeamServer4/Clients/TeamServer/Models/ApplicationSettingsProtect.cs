/*
 * Groups the protect part of application settings: the rules object under the key rules and the
 * list under the key virtual-patches.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationSettingsProtect
    {
        [JsonProperty("rules")]
        public ApplicationSettingsProtectRules Rules { get; set; }

        [JsonProperty("virtual-patches")]
        public List<VirtualPatch> VirtualPatches { get; set; }
    }
}
