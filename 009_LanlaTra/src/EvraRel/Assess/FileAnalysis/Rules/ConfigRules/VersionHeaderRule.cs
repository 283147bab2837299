/*
 * Looks up the httpRuntime section of a web config. When its enableVersionHeader attribute equals
 * "true" in any case, it returns a list holding one finding for that section.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class VersionHeaderRule : IConfigFileRule
    {
        public string Id { get { return "version-header-enabled"; } }

        private readonly IConfigVulnerabilityBuilder _builder;

        public VersionHeaderRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection configSection = webConfig.GetConfigSection(SectionName.HttpRuntime);
            if (configSection != null)
                if (configSection.Node?.Attributes?["enableVersionHeader"] is XmlAttribute xmlAttribute)
                    if (xmlAttribute.Value.Equals("true", System.StringComparison.OrdinalIgnoreCase))
                        return new List<FindingSensors> { _builder.Build(Id, webConfig, configSection) };

            // Reached when the section, its node or the attribute is absent, or when the value is
            // anything else, such as "false" or "1". The caller then gets null, not an empty list.
            return null;
        }
    }
}
