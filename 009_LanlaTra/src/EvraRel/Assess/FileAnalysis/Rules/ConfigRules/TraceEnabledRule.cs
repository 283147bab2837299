/*
 * Reports a finding when a trace section sets enabled to true and localOnly to false, both
 * compared without regard to case. The search starts at the file's own trace section and walks up
 * through its parents.
 */
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;
using System;
using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class TraceEnabledRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "trace-enabled";

        public TraceEnabledRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<Sensors.Model.Trace.FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            for (var section = webConfig.GetConfigSection(SectionName.Trace); section != null; section = section.Parent)
            {
                var enabled = section.Node.Attributes?["enabled"];

                if (enabled == null)
                {
                    continue;
                }

                // No null check on Attributes is needed here, because reaching this line means
                // enabled was found in it. Both attributes must sit on the same section; if either
                // is missing, the parent is tried instead.
                var localAttribute = section.Node.Attributes["localOnly"];

                if (localAttribute == null)
                {
                    continue;
                }

                // Any other pair, such as enabled set to false, also moves on to the parent rather
                // than ending the search.
                if (string.Equals(enabled.Value, "true", System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(localAttribute.Value, "false", StringComparison.OrdinalIgnoreCase))
                {
                    return new List<Sensors.Model.Trace.FindingSensors>
                    {
                        builder.Build(Id, webConfig, section)
                    };

                }
            }
            return null;
        }
    }
}
