/*
 * Custom assess rule keyed by uuid, with an api string and string lists of tags and rules. Absent
 * lists stay null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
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
