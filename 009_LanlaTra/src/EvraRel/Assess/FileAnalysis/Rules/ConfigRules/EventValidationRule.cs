using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Rule to check if the use of validation event handlers is turned off.
    /// 
    /// We want validation event handlers so we can protect against potentially malicious data before
    /// It reaches the server.
    /// </summary>
    public class EventValidationRule : IConfigFileRule
    {
        public string Id => "event-validation-disabled";

        public IConfigVulnerabilityBuilder _builder;

        public EventValidationRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// Walks the chained pages sections and reports the first one that sets
        /// enableEventValidation to "false" in any case.
        /// </summary>
        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.Pages);
            for (var cs = configSection; cs != default; cs = cs.NextSection)
            {
                var attr = cs?.Node?.Attributes != default ? cs.Node.Attributes["enableEventValidation"] : default;
                // The first section lacking the attribute or a node ends the scan, so later pages
                // sections are not examined.
                if (attr == default)
                {
                    return default;
                }

                // Only an explicit "false" is reported; an absent attribute is never flagged.
                if (string.Equals("false", attr.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, cs)
                    };
                }
            }

            return default;
        }
    }
}
