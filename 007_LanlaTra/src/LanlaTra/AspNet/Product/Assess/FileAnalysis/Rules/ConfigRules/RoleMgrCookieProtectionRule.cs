/*
 * Reports a roleManager section whose cookieProtection attribute is set to anything other than
 * "all", compared case-insensitively. Evaluate starts at the section GetConfigSection returns and
 * climbs through GetParentConfigSection until that returns null. It returns a one-item list built
 * from the first offending level, or null when no level offends.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules
{
    public class RoleMgrCookieProtectionRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;
        public string Id { get { return "role-manager-protection"; } }

        public bool AppliesToLocations { get { return false; } }

        public RoleMgrCookieProtectionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var roleMgrNode = webConfig.GetConfigSection(SectionName.RoleManager);
            var setting = roleMgrNode;

            while (setting != null)
            {
                var cookieProtectionAttribute = setting.Node.Attributes?["cookieProtection"];

                // A level that omits the attribute or sets it to "all" does not end the walk, so a
                // parent with cookieProtection="None" is still reported even under a child set to
                // "All".
                if ((cookieProtectionAttribute != null) && (!string.Equals("all",
                         cookieProtectionAttribute.Value,
                         StringComparison.OrdinalIgnoreCase)))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, setting)
                    };
                }

                setting = webConfig.GetParentConfigSection(setting);
            }

            return null;
        }
    }
}
