/*
 * Builds a report by turning each observation DTO into a LibraryUsageObservation, kept in the same
 * order under "observations".
 */
using DalteNo.SensorsMessages;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ObservedLibraryUsageReport
    {
        private List<LibraryUsageObservation> observations = null;

        [JsonProperty("observations")]
        public List<LibraryUsageObservation> Observations { get => observations; set => observations = value; }

        public ObservedLibraryUsageReport(ObservedLibraryUsageReportDTO model)
        {
            // There is no null fallback here, so model.Observations must be non-null.
            Observations = model.Observations.Select(obs => new LibraryUsageObservation(obs)).ToList();
            
        }
    }
}
