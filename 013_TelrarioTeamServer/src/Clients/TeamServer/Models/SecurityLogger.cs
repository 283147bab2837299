/*
 * Carries security log level and path strings plus a Syslog block, whose type comes from the
 * Telrario.TeamServer4 models namespace.
 */
using Newtonsoft.Json;
using Telrario.TeamServer4.Clients.TeamServer.Models;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class SecurityLogger
	{
		[JsonProperty("level")]
		public string Level { get; set; }
		[JsonProperty("path")]
		public string Path { get; set; }
		[JsonProperty("syslog")]
		public Syslog Syslog { get; set; }
	}
}
