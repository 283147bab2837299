/*
 * Adds a type string to the Exclusion fields for input exclusions.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class InputExclusion : Exclusion
	{
		[JsonProperty("type")]
		public string Type { get; set; }
	}
}
