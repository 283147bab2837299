/*
 * Extends Exclusion with a string list read from the "blacklist" key into Denylist.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class CodeExclusion : Exclusion
	{
		[JsonProperty("blacklist")]
		public List<string> Denylist { get; set; }
	}
}
