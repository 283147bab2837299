/*
 * Body of the library-usage POST: a list of observations, each an id with a collection of names;
 * only the list itself is required.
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

    public class ObservedLibraryUsageReport
    {
        [JsonProperty("observations")] 
        public required List<LibraryUsageObservation> Observations { get; init; }
    }
}
