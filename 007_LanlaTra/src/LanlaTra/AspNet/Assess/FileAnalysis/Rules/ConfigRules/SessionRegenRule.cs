using System;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <inheritdoc />
	/// <summary>
	/// Rule used to evaluate if session state regeneration is enabled from the application's
	/// ApplicationWeb.config file. If it is disabled then this rule will return a
	/// finding for this issue.
	/// </summary>
	public class SessionRegenRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;

		/// <summary>
		/// Gets the id of this rule.
		/// </summary>
		public string Id => "session-regenerate";

		public bool AppliesToLocations => false;

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="builder">Builds the findings reported by this rule</param>
		public SessionRegenRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		/// <summary>
		/// Evaluates the ApplicationWeb.config files corresponding to the deployed application.
		/// </summary>
		/// <returns>
		/// If regenerateExpiredSessionId is set to false, returns a list with the finding
		/// else returns null.
		/// </returns>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// The null-conditional chain turns a missing section or attribute into a null value,
			// which never equals "False".
			var sessionStateSection = webConfig.GetConfigSection(SectionName.SessionState);
			var regenerateExpiredSessionId =
				sessionStateSection?.Node.Attributes?["regenerateExpiredSessionId"];

			// Only an explicit "false" is reported; "true" or a missing attribute return null.
			if (string.Equals(
				Boolean.FalseString,
				regenerateExpiredSessionId?.Value,
				StringComparison.OrdinalIgnoreCase))
			{
				return new List<FindingSensors>
				{
					_builder.Build(
						Id,
						webConfig,
						sessionStateSection)
				};
			}

			return null;
		}
	}
}
