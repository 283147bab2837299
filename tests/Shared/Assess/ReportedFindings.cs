using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.Assess.Tests
{
    /// <summary>
    /// Keeps the findings the agent reports, in place of the reporter that sends them to the server.
    /// </summary>
    internal sealed class ReportedFindings : IVulnerabilityReporter
    {
        public readonly List<FindingSensors> Findings = new List<FindingSensors>();

        public void SendFinding(FindingSensors finding, RequestData request, RequestActivity requestActivity, VulnerabilitySource source) => Findings.Add(finding);

        public void SendFindings(IEnumerable<FindingSensors> findings, RequestData request, RequestActivity requestActivity, VulnerabilitySource source) => Findings.AddRange(findings);

        public void SendFindingsWithoutRequest(IEnumerable<FindingSensors> findings) => Findings.AddRange(findings);
    }
}
