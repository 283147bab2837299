using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Rule used to determine if the <connectionStrings /> section exists in the application's
	/// ApplicationWeb.config file. If it does exist then this can indicate that the application is
	/// using a database and this rule is designed to detect if the connection strings contain
	/// a hardcoded plaintext password.
	/// </summary>
	public class PlaintextConnectionStringRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;
		/// <summary>
		/// Matches a "password" or "pwd" key, case-insensitive, then optional spaces, "=" and at
		/// least one value character, e.g. "Server=db;Password=abc;" matches but "Integrated
		/// Security=true" does not.
		/// </summary>
		private static readonly Regex PasswordRegex = new Regex(
					"(password|pwd)(\\s?)+=(\\s?)+(\"?).+?(\"|\\W|;)",
					RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Rule ids are part of each finding, so changing one changes what is reported.
		/// </summary>
		public string Id => "plaintext-conn-strings";

		public bool AppliesToLocations => true;

		public PlaintextConnectionStringRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		/// <summary>
		/// Evaluates the ApplicationWeb.config files corresponding to the deployed application.
		/// </summary>
		/// <returns>
		/// If the passed in web.config file contains a plaintext password in the connection strings
		/// returns a list with the finding else returns null.
		/// </returns>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// No connectionStrings section, or an empty one, means nothing to report and null is
			// returned.
			var connectionStringsSection = webConfig.GetConfigSection(SectionName.ConnectionStrings);
			if (connectionStringsSection != null)
			{
				var node = connectionStringsSection.Node;
				if (node.FirstChild != null)
				{
					// Only the first child is checked, because an encrypted section holds a single
					// EncryptedData element in place of the add entries.
					if (!IsConnectionStringSectionEncrypted(node.FirstChild))
					{
						// Stops at the first entry with a password, so one section yields at most
						// one finding however many entries match.
						foreach (XmlNode childNode in node.ChildNodes)
						{
							if (DoesConnectionStringContainPassword(childNode))
							{
								return new List<FindingSensors>
								{
									_builder.Build(
										Id,
										webConfig,
										connectionStringsSection)
								};
							}
						}
					}
				}
			}
			return null;
		}

		private bool IsConnectionStringSectionEncrypted(XmlNode node)
		{
			// <connectionStrings>
			// <EncryptedData>...</EncryptedData>.
			return string.Equals("EncryptedData", node.Name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns true only for an add element whose non-empty connectionString attribute matches
		/// PasswordRegex; any other element or missing value counts as no password.
		/// </summary>
		private bool DoesConnectionStringContainPassword(XmlNode childNode)
		{
			// the XML node
			// directly under the connectionStrings is expected to be <add> else XML is malformed
			// so we won't evaluate it at all.
			if (string.Equals("add", childNode.Name, StringComparison.OrdinalIgnoreCase))
			{
				var attributeCollection = childNode.Attributes;
				if (attributeCollection != null)
				{
					var connectionStringAttribute = attributeCollection["connectionString"];
					if (connectionStringAttribute != null)
					{
						var connectionString = connectionStringAttribute.Value;

						if (!string.IsNullOrEmpty(connectionString))
						{
							return PasswordRegex.IsMatch(connectionString);
						}
					}
				}
			}

			return false;
		}
	}
}
