/*
 * Reports a roleManager section that sets cookieRequireSSL to "false", ignoring case. It walks
 * from the nearest section up through its parents and returns a one-item list for the first match,
 * or null when there is none.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules
{
    public class RoleMgrCookieSSLRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;
        public string Id { get { return "role-manager-ssl"; } }

        public bool AppliesToLocations { get { return false; } }

        public RoleMgrCookieSSLRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var roleMgrNode = webConfig.GetConfigSection(SectionName.RoleManager);
            var setting = roleMgrNode;

            while (setting != null)
            {
                var cookieRequireSslAttribute = setting?.Node.Attributes?["cookieRequireSSL"];

                // When the attribute is missing the comparison is made against null and yields
                // false, so an absent or "true" value simply moves the walk on to the parent
                // level.
                if (string.Equals("false",
                        cookieRequireSslAttribute != null ? cookieRequireSslAttribute.Value : null,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors> {_builder.Build(Id, webConfig, setting)};
                }

                setting = webConfig.GetParentConfigSection(setting);
            }

            return null;
        }
    }
}
