/*
 * Carries one queued probe: the user input, the rule that flagged it, the request, its content
 * type and stack trace, all used for evaluation and sample recording.
 */
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Probes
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
