/*
 * Reports a finding when the nearest httpRuntime section that sets enableHeaderChecking sets it to
 * false. The search starts at the file's own section and walks up through its parents. Sections
 * without the attribute are skipped, and the first one that has it decides. Any value other than
 * false, compared without regard to case, ends the search with no finding.
 */
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;
using System;
using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class HeaderCheckingDisabledRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "header-checking-disabled";

        public HeaderCheckingDisabledRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<Sensors.Model.Trace.FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            for (var section = webConfig.GetConfigSection(SectionName.HttpRuntime); section != null; section = section.Parent)
            {
                // Attributes is null-checked because a node may carry no attribute collection;
                // that case counts as the attribute being absent.
                var attribute = section.Node.Attributes?["enableHeaderChecking"];

                if (attribute == null)
                {
                    continue;
                }

                var value = attribute.Value;

                if (string.Equals("false", value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<Sensors.Model.Trace.FindingSensors>
                    {
                        builder.Build(Id, webConfig, section)
                    };
                }

                return null;
            }
            return null;
        }
    }
}
