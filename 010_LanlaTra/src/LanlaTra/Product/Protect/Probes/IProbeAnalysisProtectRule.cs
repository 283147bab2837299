using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Product.Protect.Probes
{
    /// <summary>
    /// A rule that evaluates an input again, off the request, for probe analysis.
    /// </summary>
    public interface IProbeAnalysisProtectRule
    {
        string Id { get; }

        InputEvaluation ProbeAnalysisEvaluation(UserInputDTM input, HttpRequestDTM request, string contentType, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack);
    }
}
