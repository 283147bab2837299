/*
 * Carries one protect rule's mode as a free-form string that is not checked here.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class ProtectRuleConfiguration
	{
		[JsonProperty("mode")]
		public string Mode { get; set; }
	}
}
