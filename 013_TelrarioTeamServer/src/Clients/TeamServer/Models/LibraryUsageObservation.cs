/*
 * Pairs one library id with the names observed for it, exposed through a read-only collection
 * interface.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class LibraryUsageObservation
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("names")]
		public IReadOnlyCollection<string> Names { get; set; }
	}
}
