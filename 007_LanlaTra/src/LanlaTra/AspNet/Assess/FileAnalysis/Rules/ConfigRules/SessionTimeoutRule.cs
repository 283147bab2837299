using System;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Rule used to evaluate if the session timeout exceeds the threshold from the application's
	/// ApplicationWeb.config file. If it does then this rule will return a
	/// finding for this issue.
	/// </summary>
	public class SessionTimeoutRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;
		/// <summary>
		/// Findings are raised for timeouts strictly above 30 minutes; exactly 30 is not reported.
		/// </summary>
		private static readonly TimeSpan SessionTimeoutThreshold = TimeSpan.FromMinutes(30);

		/// <summary>
		/// Gets the id of this rule.
		/// </summary>
		public string Id => "session-timeout";

		public bool AppliesToLocations => false;

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="builder">Builds the findings reported by this rule</param>
		public SessionTimeoutRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			var sessionStateSection = webConfig.GetConfigSection(SectionName.SessionState);
			var timeout =
				sessionStateSection?.Node.Attributes?["timeout"];

			if (timeout != null)
			{
				// The timeout is read as whole minutes; a non-integer value such as "30.5" or
				// empty text is not reported.
				var success = int.TryParse(timeout.Value, out var timeoutValue);
				if (success)
				{
					// Minutes is the minutes component of the TimeSpan, 30 here; it equals
					// TotalMinutes only while the threshold stays under one hour.
					if (timeoutValue > SessionTimeoutThreshold.Minutes)
					{
						return new List<FindingSensors>
						{
							_builder.Build(
								Id,
								webConfig,
								sessionStateSection)
						};
					}
				}
			}

			return null;
		}
	}
}
