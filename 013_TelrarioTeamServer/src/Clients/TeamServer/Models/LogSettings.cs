/*
 * Carries a log level and a path, both as strings, with no checking of their values.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class LogSettings
	{
		[JsonProperty("level")]
		public string Level { get; set; }
		[JsonProperty("path")]
		public string Path { get; set; }
	}
}
