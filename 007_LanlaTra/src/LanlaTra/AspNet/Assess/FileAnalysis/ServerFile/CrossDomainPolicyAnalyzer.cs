/*
 * Parses a cross-domain policy XML document and reports a finding when an allow-access-from entry
 * has a bare wildcard domain. The first such entry ends the scan and becomes the finding's
 * snippet. Every other outcome, including a parse failure, yields null.
 */
namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerFile
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using DalteNo.Logs;
	using DalteNo.Utilities;
	using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
	using LanlaTra.AspNet.Assess.FileAnalysis.Utils;
	using LanlaTra.Model.Trace;
	using NLog;

	public class CrossDomainPolicyAnalyzer : ICrossDomainPolicyAnalyzer
	{
		#region Members

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CrossDomainPolicyAnalyzer));

		#endregion

		public FindingSensors Analyze(string crossDomainXml)
		{
			try
			{
				var reader = XmlUtils.CreateSafeXmlReader(crossDomainXml);
				var xmlDoc = new XmlDocument();
				xmlDoc.Load(reader);

				// The path is relative to the document, so it selects allow-access-from elements
				// that sit directly under a cross-domain-policy root.
				var matchingXmlNodes = xmlDoc.SelectNodes("cross-domain-policy/allow-access-from");

				if (matchingXmlNodes == null)
				{
					return null;
				}

				foreach (XmlNode node in matchingXmlNodes)
				{
					var attributes = node.Attributes;
					var domainAttribute = attributes?["domain"];

					if (domainAttribute == null)
					{
						continue;
					}
					// Trim lets " * " count as a wildcard, while a value such as "*.a.b" does not
					// match.
					if (domainAttribute.Value.Trim() == "*")
					{

						return CreateVulnerability(crossDomainXml, node);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Warn("Error analyzing cross domain policy: " + e.Message);
			}
			return null;
		}

		/// <summary>
		/// Passes the node's markup and a line parser over the whole original text to the snippet
		/// builder; the rule id doubles as the finding's name.
		/// </summary>
		private static FindingSensors CreateVulnerability(string crossDomainXml, XmlNode node)
		{
			var parser = new XmlFileLineParser(crossDomainXml);
			var configSnippetBuilder = new ConfigSnippetBuilder();
			string snippet = configSnippetBuilder.Build(node.OuterXml, parser);

			var vulnerability = new FindingSensors("overly-permissive-cross-domain-policy")
			{
				RuleId = "overly-permissive-cross-domain-policy",
				Properties = new Dictionary<string, string> { { "snippet", snippet } }
			};

			return vulnerability;
		}
	}

}
