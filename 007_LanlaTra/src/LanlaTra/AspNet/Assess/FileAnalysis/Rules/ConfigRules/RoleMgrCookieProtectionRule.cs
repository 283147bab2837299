using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Rule used to determine if cookie protection to set to "All" for the
	/// <roleManager> section of ApplicationWeb.config.
	/// </summary>
	public class RoleMgrCookieProtectionRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;

		/// <summary>
		/// Gets the id of this rule.
		/// </summary>
		public string Id => "role-manager-protection";

		/// <summary>
		/// Unlike the connection string and request validation rules, this one is not applied to
		/// location sections.
		/// </summary>
		public bool AppliesToLocations => false;

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="builder">Builds the findings reported by this rule</param>
		public RoleMgrCookieProtectionRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		/// <summary>
		/// Evaluates the ApplicationWeb.config files corresponding to the deployed application.
		/// </summary>
		/// <returns>
		/// If cookie protection is set to a value other than All, returns a list with the finding.
		/// Otherwise, returns null.
		/// </returns>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// Without a roleManager section or a cookieProtection attribute there is nothing to
			// report.
			var roleManagerSection = webConfig.GetConfigSection(SectionName.RoleManager);
			if (roleManagerSection != null)
			{
				var attributeCollection = roleManagerSection.Node.Attributes;
				var cookieProtection = attributeCollection?["cookieProtection"];

				if (cookieProtection != null)
				{
					// Any value other than "All", in any letter case, is reported, including
					// "Encryption", "Validation" or "None".
					if (!string.Equals(
						"All",
						cookieProtection.Value,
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
			}

			return null;
		}
	}
}
