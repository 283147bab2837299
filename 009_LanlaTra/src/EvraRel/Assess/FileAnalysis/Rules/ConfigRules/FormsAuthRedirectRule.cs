/*
 * Walks the forms authentication sections linked through NextSection and reports the first whose
 * enableCrossAppRedirects attribute is "true", ignoring case. The finding is a one-element list
 * from the builder, or null otherwise.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    ///  Rule to detect whether Forms Authorization Cross-Application Redirect is enabled.
    /// </summary>
    public class FormsAuthRedirectRule : IConfigFileRule
    {
        public string Id => "forms-auth-redirect";

        private readonly IConfigVulnerabilityBuilder builder;

        public FormsAuthRedirectRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.FormsAuthentication);
            for (var cs = configSection; cs != default; cs = cs.NextSection)
            { 
                // A missing node, attribute collection or attribute yields null here.
                var attr = cs?.Node?.Attributes != default ? cs.Node.Attributes["enableCrossAppRedirects"] : default;
                // Returning on a missing attribute stops the walk, so later sections are reached
                // only after one that sets the attribute to a value other than true.
                if (attr == default)
                {
                    return default;
                }

                if (string.Equals("true", attr.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        builder.Build(Id, webConfig, cs)
                    };
                }
            }

            return default;
        }
    }
}
