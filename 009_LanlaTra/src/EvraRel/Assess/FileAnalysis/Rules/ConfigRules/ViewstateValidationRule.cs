/*
 * Looks up the pages section of a web config. When enableViewStateMac equals "false" in any case,
 * it returns a one-element list with a finding built from that section.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class ViewstateValidationRule : IConfigFileRule
    {
        public string Id { get { return "viewstate-mac-disabled"; } }

        private readonly IConfigVulnerabilityBuilder _builder;

        public ViewstateValidationRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection configSection = webConfig.GetConfigSection(SectionName.Pages);
            if (configSection != null)
                if (configSection.Node?.Attributes?["enableViewStateMac"] is XmlAttribute xmlAttribute)
                    if (xmlAttribute.Value.Equals("false", System.StringComparison.OrdinalIgnoreCase))
                        return new List<FindingSensors> { _builder.Build(Id, webConfig, configSection) };
      
            // Reached when the section or attribute is missing or its value is not false. The
            // result is then null rather than an empty list.
            return null;
        }
    }
}
