using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Rule used to determine if cookie ssl setting is set to "false" for the
	/// <roleManager> section of ApplicationWeb.config.
	/// </summary>
	public class RoleMgrCookieSSLRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;

		/// <summary>
		/// Gets the id of this rule.
		/// </summary>
		public string Id => "role-manager-ssl";

		public bool AppliesToLocations => false;

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="builder">Builds the findings reported by this rule</param>
		public RoleMgrCookieSSLRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		/// <summary>
		/// Evaluates the ApplicationWeb.config files corresponding to the deployed application.
		/// </summary>
		/// <returns>
		/// If cookie ssl setting is set to "false", returns a list with the finding.
		/// Otherwise, returns null.
		/// </returns>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// Null section, attributes or attribute all give a null value below, which never
			// equals "False", so no finding results.
			var roleManagerSection = webConfig.GetConfigSection(SectionName.RoleManager);
			if (roleManagerSection != null)
			{
				var attributeCollection = roleManagerSection.Node.Attributes;
				var cookieRequireSSL = attributeCollection?["cookieRequireSSL"];

				// Only an explicit "false" in any letter case is reported; an absent
				// cookieRequireSSL is not.
				if (string.Equals(
					Boolean.FalseString,
					cookieRequireSSL?.Value,
					StringComparison.OrdinalIgnoreCase))
				{
					return new List<FindingSensors>
					{
						_builder.Build(
							Id,
							webConfig,
							roleManagerSection)
					};
				}
			}

			return null;
		}
	}
}
