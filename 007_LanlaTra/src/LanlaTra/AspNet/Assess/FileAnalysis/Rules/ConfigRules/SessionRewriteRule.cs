using System;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Rule used to check if cookieless session is disabled from the application's
	/// ApplicationWeb.config file. If it is enabled then this rule will return a
	/// finding for this issue.
	/// </summary>
	public class SessionRewriteRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;

		/// <summary>
		/// Gets the id of this rule.
		/// </summary>
		public string Id => "session-rewriting";

		public bool AppliesToLocations => false;

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="builder">Builds the findings reported by this rule</param>
		public SessionRewriteRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		/// <summary>
		/// Evaluates the ApplicationWeb.config files corresponding to the deployed application.
		/// </summary>
		/// <returns>
		/// If cookieless is set to a value other than UseCookies, returns a list with the finding
		/// else returns null.
		/// </returns>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// The same sessionState section is read by the regeneration and timeout rules; each
			// reports independently.
			var sessionStateSection = webConfig.GetConfigSection(SectionName.SessionState);
			var cookieLessAttribute = sessionStateSection?.Node.Attributes?["cookieless"];

			// An absent cookieless attribute is not reported; any present value other than
			// "UseCookies", such as "UseUri" or "AutoDetect", is.
			if (cookieLessAttribute != null &&
				!string.Equals(
				"UseCookies",
				cookieLessAttribute.Value,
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
