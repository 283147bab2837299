/*
 * Walks each behavior child of the serviceBehaviors section and adds a finding for every behavior
 * whose serviceDebug element sets includeExceptionDetailInFaults to "true" in any case. It returns
 * null when there is no section or no match.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class WCFExceptionRule : IConfigFileRule
    {
        public string Id { get { return "wcf-exception-details"; } }

        private readonly IConfigVulnerabilityBuilder _builder;

        public WCFExceptionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection configSection = webConfig.GetConfigSection(SectionName.ServiceBehaviors);
            if (configSection != null)
                if (configSection.Node?.SelectNodes("behavior") is XmlNodeList xmlNodeList)
                {
                    // Stays null until the first match. A section whose behaviors all leave the
                    // attribute off or false therefore returns null, not an empty list.
                    List<FindingSensors> findingSensorsList = null;
                    foreach (XmlNode xmlNode in xmlNodeList)
                        if (xmlNode.SelectSingleNode("serviceDebug/@includeExceptionDetailInFaults") is XmlNode xmlNode1 &&
                            xmlNode1.Value.Equals("true", System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (findingSensorsList == null)
                                findingSensorsList = new List<FindingSensors>();

                            // Each finding is built from the whole section, not from the matching
                            // behavior. Two matching behaviors give two findings with identical
                            // arguments.
                            findingSensorsList.Add(_builder.Build(Id, webConfig, configSection));
                        }

                    return findingSensorsList;
                }

            return null;
        }
    }
}
