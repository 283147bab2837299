/*
 * Holds two lists of ProtectRuleDefinition, one from "keywords" and one from "patterns", both
 * using the same entry shape.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class ProtectRule
	{
		[JsonProperty("keywords")]
		public List<ProtectRuleDefinition> Keywords { get; set; }

		[JsonProperty("patterns")]
		public List<ProtectRuleDefinition> Patterns { get; set; }
	}
}
