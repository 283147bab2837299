/*
 * Ties one rule id to its list of keyword strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class SensitiveDataRule
	{
		[JsonProperty("id")]
		public string Id { get; set; }
		[JsonProperty("keywords")]
		public List<string> Keywords { get; set; }
	}
}
