/*
 * Describes one bot name entry; BotName binds to the "bot" key, and both flags stay null when
 * omitted.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class Bot
	{
		[JsonProperty("bot")]
		public string BotName { get; set; }
		[JsonProperty("case_sensitive")]
		public bool? CaseSensitive { get; set; }
		[JsonProperty("start_anchor")]
		public bool? StartAnchor { get; set; }
	}
}
