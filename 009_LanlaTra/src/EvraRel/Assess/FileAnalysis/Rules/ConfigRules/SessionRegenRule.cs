using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;
using System;
using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Reports when the nearest sessionState section that sets regenerateExpiredSessionId sets it to false.
    /// </summary>
    public class SessionRegenRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "session-regenerate";

        public SessionRegenRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<Sensors.Model.Trace.FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            for (var section = webConfig.GetConfigSection(SectionName.SessionState); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["regenerateExpiredSessionId"];

                // A missing attribute gives null, which never equals false.
                if (string.Equals("false", attribute?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<Sensors.Model.Trace.FindingSensors>
                    {
                        builder.Build(Id, webConfig, section)
                    };
                }

                // The nearest section that sets the attribute decides; when it is absent, the
                // parent is consulted.
                if (attribute != null)
                {
                    return null;
                }
            }
            return null;
        }
    }
}
