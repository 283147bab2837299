/*
 * Reports a finding when the roleManager section or any of its parents sets cookieRequireSSL to
 * false, compared without regard to case.
 */
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

using System.Collections.Generic;
using System;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class RoleMgrCookieSSLRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "role-manager-ssl";

        public RoleMgrCookieSSLRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // The loop never stops early. A section set to true or lacking the attribute still
            // lets a parent that sets false produce the finding, which is built for that parent
            // section.
            for (var section = webConfig.GetConfigSection(SectionName.RoleManager); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["cookieRequireSSL"];

                // A missing attribute gives a null value, which never equals false.
                if (string.Equals("false", attribute?.Value, StringComparison.OrdinalIgnoreCase))
                {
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
