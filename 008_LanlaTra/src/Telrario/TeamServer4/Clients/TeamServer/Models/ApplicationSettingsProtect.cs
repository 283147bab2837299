/*
 * Groups protect settings into a rules object and a list of virtual patches, each bound to its
 * JSON key by Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ApplicationSettingsProtect
    {
        private ApplicationSettingsProtectRules rules;
        private List<VirtualPatch> virtualPatches;

        [JsonProperty("rules")]
        public ApplicationSettingsProtectRules Rules
        {
            get { return rules; }
            set { rules = value; }
        }

        /// <summary>
        /// The hyphenated key cannot be a C# name, so the attribute supplies it, and renaming the
        /// property leaves the JSON format unchanged.
        /// </summary>
        [JsonProperty("virtual-patches")]
        public List<VirtualPatch> VirtualPatches
        {
            get { return virtualPatches; }
            set { virtualPatches = value; }
        }
    }
}
