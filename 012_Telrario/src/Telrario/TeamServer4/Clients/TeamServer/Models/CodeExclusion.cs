/*
 * Code exclusion: inherits the shared Exclusion fields and adds a blacklist of strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
	public class CodeExclusion : Exclusion
	{
		[JsonProperty("blacklist")]
		public List<string> Blacklist { get; set; }
	}
}
