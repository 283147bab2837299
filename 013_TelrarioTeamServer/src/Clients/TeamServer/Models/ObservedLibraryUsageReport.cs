/*
 * Wraps a list of LibraryUsageObservation entries under the single "observations" key.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class ObservedLibraryUsageReport
	{
		[JsonProperty("observations")]
		public List<LibraryUsageObservation> Observations { get; set; }
	}
}
