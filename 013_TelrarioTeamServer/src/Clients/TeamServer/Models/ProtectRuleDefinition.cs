/*
 * Defines one entry by id and value; nullable case_sensitive and score stay null when omitted
 * rather than false or zero.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class ProtectRuleDefinition
	{
		[JsonProperty("id")]
		public string Id { get; set; }
		[JsonProperty("value")]
		public string Value { get; set; }
		[JsonProperty("case_sensitive")]
		public bool? CaseSensitive { get; set; }
		[JsonProperty("score")]
		public int? Score { get; set; }
	}
}
