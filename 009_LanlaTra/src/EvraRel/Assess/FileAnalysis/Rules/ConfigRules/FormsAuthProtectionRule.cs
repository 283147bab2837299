/*
 * Walks the forms authentication sections linked through NextSection and reports the first whose
 * protection attribute is anything other than "All". The finding is a one-element list from the
 * builder, or null when none is found.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Rule to detect whether Forms Authorization Protection is not set to its default, "All" value.
    /// https://docs.microsoft.com/en-us/dotnet/api/system.web.configuration.formsauthentication.protection
    /// </summary>
    public class FormsAuthProtectionRule : IConfigFileRule
    {
        public string Id => "forms-auth-protection";

        private readonly IConfigVulnerabilityBuilder builder;

        public FormsAuthProtectionRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.FormsAuthentication);
            for (var cs = configSection; cs != default; cs = cs.NextSection)
            {
                var attr = cs?.Node?.Attributes != default ? cs.Node.Attributes["protection"] : default;
                // A missing protection attribute, or a missing node, ends the walk with no
                // finding.
                if (attr == default)
                {
                    return default;
                }

                // Compared without regard to case, so "all" passes and the walk continues, while
                // "None" or "Encryption" produces the finding.
                if (!string.Equals("All", attr.Value, StringComparison.OrdinalIgnoreCase))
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
