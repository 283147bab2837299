/*
 * Combines a nullable mask_http_body flag with a list of SensitiveDataRule entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class SensitiveDataPolicy
	{
		[JsonProperty("mask_http_body")]
		public bool? MaskHttpBody { get; set; }
		[JsonProperty("rules")]
		public List<SensitiveDataRule> Rules { get; set; }
	}
}
