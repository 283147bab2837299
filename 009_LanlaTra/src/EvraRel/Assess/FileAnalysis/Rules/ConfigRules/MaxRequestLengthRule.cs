/*
 * Reports a finding when the nearest httpRuntime section that sets maxRequestLength gives a whole
 * number above 4096. The search walks up through parent sections until one has the attribute.
 */
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;
using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class MaxRequestLengthRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "max-request-length";

        public MaxRequestLengthRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<Sensors.Model.Trace.FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            for (var section = webConfig.GetConfigSection(SectionName.HttpRuntime); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["maxRequestLength"];

                if (attribute == null)
                {
                    continue;
                }

                // For example, 8192 reports and 4096 does not. A value that is not a valid int,
                // such as 4096.5 or one too large for int, fails TryParse and ends the search with
                // no finding.
                if (int.TryParse(attribute.Value, out int val) && val > 4096)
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
