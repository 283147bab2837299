/*
 * Pairs the keyed protect rule settings under "rules" with the array under "virtual-patches";
 * either one stays null when its key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class ApplicationSettingsProtect
	{
		[JsonProperty("rules")]
		public ApplicationSettingsProtectRules Rules { get; set; }

		[JsonProperty("virtual-patches")]
		public List<VirtualPatch> VirtualPatches { get; set; }
	}
}
