/*
 * Walks each behavior under serviceBehaviors and adds a finding for each serviceMetadata flag,
 * httpGetEnabled or httpsGetEnabled, that is "true" in any case. It collects these findings
 * through Append and returns null when nothing matches.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class WCFMetaDataEnabledRule : IConfigFileRule
    {
        public string Id { get { return "wcf-metadata-enabled"; } }

        private readonly IConfigVulnerabilityBuilder _builder;

        public WCFMetaDataEnabledRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection configSection = webConfig.GetConfigSection(SectionName.ServiceBehaviors);
            if (configSection != null)
                if (configSection.Node?.SelectNodes("behavior") is XmlNodeList xmlNodeList)
                {
                    List<FindingSensors> findingSensorsList = null;
                    foreach (XmlNode xmlNode in xmlNodeList)
                    {
                        // The XPath selects the attribute node itself, so a behavior without
                        // serviceMetadata or without this attribute is skipped.
                        if (xmlNode.SelectSingleNode("serviceMetadata/@httpGetEnabled") is XmlNode xmlNode1 &&
                            xmlNode1.Value.Equals("true", System.StringComparison.OrdinalIgnoreCase))
                        {
                            FindingSensors findingSensors = _builder.Build(Id, webConfig, configSection);
                            Append(ref findingSensorsList, findingSensors);
                        }

                        // This check does not depend on the httpGetEnabled check above. A behavior
                        // with both flags true therefore adds two findings, and two such behaviors
                        // add four.
                        if (xmlNode.SelectSingleNode("serviceMetadata/@httpsGetEnabled") is XmlNode xmlNode2 &&
                            xmlNode2.Value.Equals("true", System.StringComparison.OrdinalIgnoreCase))
                        {
                            FindingSensors findingSensors = _builder.Build(Id, webConfig, configSection);
                            Append(ref findingSensorsList, findingSensors);
                        }
                    }
                    // Null if no behavior had either flag set to true.
                    return findingSensorsList;
                }

            return null;
        }

        /// <summary>
        /// Creates the list on the first call through the ref parameter. Callers can then keep null
        /// to mean no findings without having to allocate a list up front.
        /// </summary>
        private static void Append(ref List<FindingSensors> x, FindingSensors findingSensors)
        {
            if (x == null)
                x = new List<FindingSensors>();

            x.Add(findingSensors);
        }
    }
}
