/*
 * Three lists of exclusions, one per kind. Each list is null when its key is absent and empty when
 * sent as [].
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
	public class ApplicationSettingsExclusions
	{
		[JsonProperty("code")]
		public List<CodeExclusion> Code { get; set; }

		[JsonProperty("input")]
		public List<InputExclusion> Input { get; set; }

		[JsonProperty("url")]
		public List<UrlExclusion> Url { get; set; }
	}
}
