/*
 * Looks up the pages section of a web config. When viewStateEncryptionMode equals "never" in any
 * case, it returns a one-element list with a finding built from that section.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class ViewstateEncryptionRule : IConfigFileRule
    {
        public string Id { get { return "viewstate-encryption-disabled"; } }

        private readonly IConfigVulnerabilityBuilder _builder;

        public ViewstateEncryptionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection configSection = webConfig.GetConfigSection(SectionName.Pages);
            if (configSection != null)
                if (configSection.Node?.Attributes?["viewStateEncryptionMode"] is XmlAttribute xmlAttribute)
                    if (xmlAttribute.Value.Equals("never", System.StringComparison.OrdinalIgnoreCase))
                        return new List<FindingSensors> { _builder.Build(Id, webConfig, configSection) };

            // Reached when the section or attribute is missing or holds another value, such as
            // "Auto" or "Always". The result is then null, not an empty list.
            return null;
        }
    }
}
