/*
 * Input exclusion: the shared Exclusion fields plus a type string.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
	public class InputExclusion : Exclusion
	{
		[JsonProperty("type")]
		public string Type { get; set; }
	}
}
