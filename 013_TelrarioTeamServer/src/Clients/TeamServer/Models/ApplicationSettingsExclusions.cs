/*
 * Groups the exclusion lists from the settings payload by kind (code, input and url), each read
 * from a JSON array and left null when its key is missing.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	[SuppressMessage("ReSharper", "InconsistentNaming")]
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
