/*
 * Maps a FindingSensors into a FindingDTM. It copies rule id, evidence, request and hash, and
 * attaches properties, converted events and the route only when present.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting.Conversion
{
    public class VulnerabilityConverter
    {
        private readonly EventConverter _eventConverter;

        public VulnerabilityConverter(EventConverter eventConverter)
        {
            _eventConverter = eventConverter;
        }

        /// <summary>
        /// A null finding gives null. applicationName defaults to an empty string, and a route is
        /// sent as a one-element Routes list.
        /// </summary>
        public FindingDTM Convert(FindingSensors finding, string applicationName="")
        {
            if (finding == null) return null;

            var dtm = new FindingDTM
            {
                RuleId = finding.RuleId,
                Evidence = finding.Evidence,
                Request = finding.Request,
                ApplicationName = applicationName,
                Hash = finding.Hash
            };


            if (finding.HasProperties())
            {
                dtm.Properties = finding.Properties;
            }
            
            if (finding.HasEvents())
            {
                dtm.Events = _eventConverter.Convert(finding.Events);
            }

            if (finding.Route != null)
            {
                dtm.Routes = new List<DalteNo.TeamServerMessages.Details.RouteBasedCoverageDTM>() { finding.Route };
            }

            return dtm;
        }
    }
}
