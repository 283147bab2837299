/*
 * Describes one IP filter entry by ip, name and uuid; the nullable decimal Expires stays null when
 * absent and keeps fractional values.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class IPFilter
	{
		[JsonProperty("expires")]
		public decimal? Expires { get; set; }
		[JsonProperty("ip")]
		public string Ip { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("uuid")]
		public string Uuid { get; set; }
	}
}
