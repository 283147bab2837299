/*
 * Reports a clickjacking finding when the rule is enabled, the response's file type is not marked
 * safe, and the inspector finds no header that prevents framing. At most one finding is yielded,
 * carrying the rule name and the server and application paths.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
	/// <summary>
	/// Examines response for a ClickJacking vulnerability.
	/// </summary>
	public class ClickJackingRule : DisableAwareRule, IHeaderRule
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ClickJackingRule");

		private readonly IFrameBreakingHeaderInspector _inspector;

		public string Name => "clickjacking-control-missing";
		public bool Enabled => IsEnabled;

		public ClickJackingRule(
			IConfiguration config,
			IFrameBreakingHeaderInspector inspector) : base("clickjacking-control-missing", config)
		{
			_inspector = inspector;
		}

		public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
		{
			if (!Enabled)
			{
				yield break;
			}

			// Each check runs in order and stops at the first one that clears the response, so the
			// inspector is not called for safe file types.
			if (response.IsFileTypeSafeAgainstParamPollAndClickjacking)
			{
				yield break;
			}

			// A null header list makes the inspector return false, which leads to a finding.
			var doHeadersPreventClickJacking = _inspector.DoHeadersPreventClickJacking(response.ResponseHeaders);
			if (doHeadersPreventClickJacking)
			{
				yield break;
			}

			Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
			yield return new FindingSensors(Name, response.ServerPath, response.ApplicationPath);
		}
	}
}
