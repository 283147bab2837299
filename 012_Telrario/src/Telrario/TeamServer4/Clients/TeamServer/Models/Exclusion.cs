/*
 * Base exclusion fields shared by the code and input exclusion types: a name, plus string lists of
 * modes and of assess and protect rule names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
	public class Exclusion
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("modes")]
		public List<string> Modes { get; set; }

		[JsonProperty("assess_rules")]
		public List<string> AssessRules { get; set; }

		[JsonProperty("protect_rules")]
		public List<string> ProtectRules { get; set; }
	}
}
