/*
 * Reports WCF service behaviors that publish metadata over HTTP or HTTPS GET. For each behavior
 * element under the service behaviors section, httpGetEnabled and httpsGetEnabled on
 * serviceMetadata are checked separately. A behavior with both set to true therefore adds two
 * findings, each built for the section. The loop body returns after the first section visited,
 * giving null when the node list is null or nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class WCFMetaDataEnabledRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "wcf-metadata-enabled";
        public bool AppliesToLocations => false;

        public WCFMetaDataEnabledRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var bindingsConfigSection = webConfig.GetConfigSection(SectionName.ServiceBehaviors);
            for (IConfigSection section = bindingsConfigSection; section != null; section = section.InheritedParent)
            {
                var behaviorsNodes = section.Node?.SelectNodes("behavior");
                if (behaviorsNodes == null)
                {
                    return null;
                }
                List<FindingSensors> createdFindings = null;
                foreach (XmlNode behaviorNode in behaviorsNodes)
                {
                    var metaDataHttpGetEnabledXmlNode = behaviorNode.SelectSingleNode("serviceMetadata/@httpGetEnabled");

                    if (string.Equals("true", metaDataHttpGetEnabledXmlNode?.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        // The literal matches Id, so these findings carry the same identifier as
                        // the rule.
                        var finding = _builder.Build("wcf-metadata-enabled", webConfig, section);
                        AddFinding(ref createdFindings, finding);
                    }
                    var metaDataHttpsGetEnabledXmlNode = behaviorNode.SelectSingleNode("serviceMetadata/@httpsGetEnabled");

                    if (string.Equals("true", metaDataHttpsGetEnabledXmlNode?.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        var finding = _builder.Build("wcf-metadata-enabled", webConfig, section);
                        AddFinding(ref createdFindings,finding);
                    }
                }
                return createdFindings;
            }
            return null;
        }

        /// <summary>
        /// Allocates the list on first use through the ref parameter, which lets Evaluate keep
        /// returning null until a finding exists.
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
