/*
 * Reports a formsAuthentication section whose protection attribute is anything other than All,
 * compared without regard to case. It walks the sections through NextSection and returns the first
 * offender as the only finding.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class FormsAuthProtectionRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "forms-auth-protection";

        public bool AppliesToLocations => false;

        public FormsAuthProtectionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var authSections = webConfig.GetConfigSection(SectionName.FormsAuthentication);
            
            while (authSections is { })
            {
                var protectionAttribute = authSections.Node.Attributes?["protection"];

                // A section without protection ends the scan with no finding, so sections after it
                // are not examined.
                if (protectionAttribute is null)
                {
                    return null;
                }
                
                string attributeValue = protectionAttribute.Value;

                // Any value but All counts: "None" or "Encryption" is reported while "all" is not,
                // and an empty value is reported too.
                if (!string.Equals("All", attributeValue, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, authSections)
                    };
                }

                authSections = authSections.NextSection;
            }

            return null;
        }
    }
}
