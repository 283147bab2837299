/*
 * Parses a cross-domain policy XML string and reports a finding when an allow-access-from element
 * under the root cross-domain-policy element grants the domain "*". Only the first such element is
 * reported. It becomes a FindingSensors whose snippet is built from that element's outer XML,
 * together with a line parser over the whole document.
 */
namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.ServerFile
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    using Common.Logs;
    using DalteNo.Utilities;
    using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;
    using LanlaTra.AspNet.Product.Assess.FileAnalysis.Utils;
    using LanlaTra.Model.Trace;
    using NLog;

    public class CrossDomainPolicyAnalyzer : ICrossDomainPolicyAnalyzer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("CrossDomainPolicyAnalyzer");

        public FindingSensors Analyze(string crossDomainXml)
        {
            try
            {
                var xmlReader = XmlUtils.CreateSafeXmlReader(crossDomainXml);
                var doc = new XmlDocument();
                doc.Load(xmlReader);

                // The path is relative to the document node, so it matches only when the root
                // element is named cross-domain-policy; any other root gives an empty list, the
                // loop finds nothing, and the method returns null.
                var nodes = doc.SelectNodes("cross-domain-policy/allow-access-from");
                if (nodes == null)
                {
                    return null;
                }

                foreach (var node in nodes)
                {
                    // A missing attribute or value yields null through the null-conditional chain
                    // and is skipped; trimming means a value such as " * " also counts as a match.
                    if (((XmlNode)node).Attributes?["domain"]?.Value?.Trim() == "*")
                    {
                        return CreateVulnerability(crossDomainXml, (XmlNode)node);
                    }
                }
            }
            catch (Exception e)
            {
                // Malformed XML, or a failure while building the snippet, ends here and returns
                // null, the same result as finding no match.
                Logger.Warn("Error analyzing cross domain policy: " + e.Message);
            }

            return null;
        }

        private static FindingSensors CreateVulnerability(string crossDomainXml, XmlNode node)
        {
            var lineParser = new XmlFileLineParser(crossDomainXml);
            var builder    = new ConfigSnippetBuilder();

            var snippet = builder.Build(node.OuterXml, lineParser);

            var vulnerability = new FindingSensors($"overly-permissive-cross-domain-policy")

            {
                Properties = new Dictionary<string, string>() { { "snippet", snippet } }
            };
            return vulnerability;

        }
    }
}
