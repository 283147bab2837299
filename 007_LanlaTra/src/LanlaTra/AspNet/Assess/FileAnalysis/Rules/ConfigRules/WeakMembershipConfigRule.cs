/*
 * Checks each provider added under the web.config membership section against fixed password-policy
 * thresholds and returns one finding per weak provider. For every provider a finding is built
 * first, and its Properties gather each offending attribute's name and raw value. The finding is
 * kept only if at least one threshold is crossed. Attributes that are absent or do not parse as
 * integers are skipped.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Implementation of IConfigFileRule to find weak config settings for membership providers
	/// </summary>
	public class WeakMembershipConfigRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;

		public string Id => "weak-membership-config";
		public bool AppliesToLocations => false;

		/// <summary>
		/// The constructor takes a IConfigVulnerabilityBuilder to build the vulnerability
		/// </summary>
		/// <param name="builder">A IConfigVulnerabilityBuilder instance</param>
		public WeakMembershipConfigRule(IConfigVulnerabilityBuilder builder)
        {
			_builder = builder;
        }

		/// <summary>
		/// Evaluates the config file Membership/Providers settings for weak security settings
		/// </summary>
		/// <param name="webConfig">The IWebConfigFile to evaluate</param>
		/// <returns>List of FindingSensors containing the Findings, null if no weaknesses</returns>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// A missing membership section or node makes the null-conditional chain produce null,
			// so the method returns null rather than an empty list.
			var membershipSection = webConfig.GetConfigSection(SectionName.Membership);
			var parentNode = membershipSection?.Node;
			var providersNodeList = parentNode?.SelectNodes("providers/add");

			if (providersNodeList == null)
            {
				return null;
            }

			// Stays null until the first weak provider is found, so a section whose providers all
			// pass also returns null.
			List<FindingSensors> findings = null;
			foreach (XmlNode node in providersNodeList)
			{
				var weakFound = false;
				var finding = _builder.Build(Id,
					webConfig,
					membershipSection);

				var maxInvalidPasswordAttempts = node.SelectSingleNode("@maxInvalidPasswordAttempts");

				// This is an upper bound: 6 or more attempts is flagged, while 5 passes.
				if(maxInvalidPasswordAttempts != null && Int32.TryParse(maxInvalidPasswordAttempts.Value, out int intValue))
                {
					if(intValue > 5)
                    {
						finding.Properties.Add(maxInvalidPasswordAttempts.Name, maxInvalidPasswordAttempts.Value);
						weakFound = true;
					}
                }

				var minRequiredNonAlphanumericCharacters = node.SelectSingleNode("@minRequiredNonalphanumericCharacters");
				if (minRequiredNonAlphanumericCharacters != null && Int32.TryParse(minRequiredNonAlphanumericCharacters.Value, out intValue))
				{
					// Zero required non-alphanumeric characters is flagged; negative values would
					// be flagged too.
					if (intValue < 1)
					{
						finding.Properties.Add(minRequiredNonAlphanumericCharacters.Name, minRequiredNonAlphanumericCharacters.Value);
						weakFound = true;
					}
				}

				var minRequiredPasswordLength = node.SelectSingleNode("@minRequiredPasswordLength");
				// For example, minRequiredPasswordLength="6" parses to 6, which is below 8, so the
				// pair "minRequiredPasswordLength" → "6" is added.
				if (minRequiredPasswordLength != null && Int32.TryParse(minRequiredPasswordLength.Value, out intValue) && intValue < 8)
				{
					finding.Properties.Add(minRequiredPasswordLength.Name, minRequiredPasswordLength.Value);
					weakFound = true;
				}

				var passwordAttemptWindow = node.SelectSingleNode("@passwordAttemptWindow");
				// A window such as "10" is under 30 and is flagged; "30" passes.
				if (passwordAttemptWindow != null && Int32.TryParse(passwordAttemptWindow.Value, out intValue) && intValue < 30)
				{
					finding.Properties.Add(passwordAttemptWindow.Name, passwordAttemptWindow.Value);
					weakFound = true;
				}

				if (weakFound)
                {
					var providerName = node.SelectSingleNode("@name");
					// Adds a null value when the add element has no name attribute.
					finding.Properties.Add("ProviderName", providerName != null ? providerName.Value : null);
                    AddFinding(ref findings, finding);
				}
			}

			return findings;
		}

		/// <summary>
		/// Creates the list lazily; the ref parameter lets the caller's variable receive the new
		/// list.
		/// </summary>
		private static void AddFinding(ref List<FindingSensors> findingList, FindingSensors finding)
        {
			if (findingList == null)
            {
				findingList = new List<FindingSensors>();
            }

			findingList.Add(finding);
        }
	}
}
