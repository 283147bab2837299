/*
 * Describes one custom assess rule by uuid and api, with tags and rules string lists that stay
 * null when absent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class CustomAssessRule
	{
		[JsonProperty("uuid")]
		public string Uuid { get; set; }
		[JsonProperty("api")]
		public string Api { get; set; }
		[JsonProperty("tags")]
		public List<string> Tags { get; set; }
		[JsonProperty("rules")]
		public List<string> Rules { get; set; }
	}
}
