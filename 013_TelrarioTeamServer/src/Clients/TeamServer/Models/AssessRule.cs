/*
 * Holds one assess rule's switch; the nullable Enable keeps an absent key distinct from false.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class AssessRule
	{
		[JsonProperty("enable")]
		public bool? Enable { get; set; }
	}
}
