/*
 * Reports a finding when the roleManager section or one of its parents sets cookieProtection to
 * anything other than All, compared without regard to case.
 */
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class RoleMgrCookieProtectionRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "role-manager-protection";

        public RoleMgrCookieProtectionRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // Sections without the attribute and sections set to All both pass the search on to
            // the parent. A non-All value anywhere up the chain is reported against the section
            // that holds it, and reaching the top yields null.
            for (var section = webConfig.GetConfigSection(SectionName.RoleManager); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["cookieProtection"];

                if (attribute != null)
                {
                    if (string.Equals("all", attribute.Value, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return new List<FindingSensors>
                    {
                        builder.Build(Id, webConfig, section)
                    };
                }
            }

            return null;
        }
    }
}
