/*
 * Serves as the base for CodeExclusion and InputExclusion, supplying the name plus the modes,
 * assess_rules and protect_rules string lists. Both subclasses inherit these and serialize them
 * alongside their own field.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	[SuppressMessage("ReSharper", "InconsistentNaming")]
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
