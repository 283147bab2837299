/*
 * Describes one bot entry. The "bot" key binds to BotName because C# forbids a member named after
 * its enclosing class.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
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
