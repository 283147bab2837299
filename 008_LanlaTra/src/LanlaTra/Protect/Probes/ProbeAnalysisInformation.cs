/*
 * Carries one probe-analysis job from request handling to the background consumer: the user input,
 * the rule that will evaluate it, the HTTP request, its content type and the captured stack.
 */
using System.Collections.Generic;

namespace LanlaTra.Protect.Probes
{
    public class ProbeAnalysisInformation
    {
        public Common.TeamServerMessages.ApplicationActivity.UserInputDTM Input { get; set; }
        public IProbeAnalysisProtectRule Rule { get; set; }
        public Common.TeamServerMessages.HttpRequestDTM Request { get; set; }
        public string ContentType { get; set; }
        public IReadOnlyList<Common.TeamServerMessages.ApplicationActivity.ProtectionRuleSampleStackTraceElement> Stack { get; set; }
    }
}
