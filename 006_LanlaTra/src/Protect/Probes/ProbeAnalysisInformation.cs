/*
 * Holds one queued unit of probe analysis: the user input, the rule that evaluates it, the
 * request, its content type and a captured stack.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Protect.Probes
{
    public class ProbeAnalysisInformation
    {
        public UserInputDTM Input { get; set; }
        public IProbeAnalysisProtectRule Rule { get; set; }
        public HttpRequestDTM Request { get; set; }
        public string ContentType { get; set; }
        public IReadOnlyList<ProtectionRuleSampleStackTraceElement> Stack { get; set; }
    }
}
