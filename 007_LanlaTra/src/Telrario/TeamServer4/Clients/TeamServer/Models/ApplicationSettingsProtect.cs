namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Application settings protect
    /// </summary>
    public class ApplicationSettingsProtect
    {
        /// <summary>
        /// Gets or sets the rules.
        /// </summary>
        /// <value>
        /// The rules.
        /// </value>
        [JsonProperty("rules")]
        public ApplicationSettingsProtectRules Rules { get; set; }

        /// <summary>
        /// Gets or sets the virtual patches.
        /// </summary>
        /// <value>
        /// The virtual patches.
        /// </value>
        [JsonProperty("virtual-patches")]
        public List<VirtualPatch> VirtualPatches { get; set; }
    }
}
