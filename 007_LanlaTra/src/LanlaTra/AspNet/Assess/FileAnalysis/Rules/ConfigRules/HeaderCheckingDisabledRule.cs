/*
 * Reports an httpRuntime section whose enableHeaderChecking attribute is false, ignoring case. It
 * follows the chain of httpRuntime sections from GetConfigSection through NextSection. The first
 * matching section is returned as the only finding, and null means none matched.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class HeaderCheckingDisabledRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "header-checking-disabled";

        public bool AppliesToLocations => true;

        public HeaderCheckingDisabledRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var runtimeSections = webConfig.GetConfigSection(SectionName.HttpRuntime);

            while (runtimeSections is { })
            {
                var headerCheckingEnableAttribute = runtimeSections.Node.Attributes?["enableHeaderChecking"];

                // A section lacking the attribute is skipped, so later sections are still
                // looked at.
                if (headerCheckingEnableAttribute is null)
                {
                    runtimeSections = runtimeSections.NextSection;
                    continue;
                }
                
                string attributeValue = headerCheckingEnableAttribute.Value;

                // Only "false" in any case is reported: "FALSE" matches, while "true", "0" or an
                // empty value falls through to the next section.
                if (string.Equals("false", attributeValue, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, runtimeSections)
                    };
                }

                runtimeSections = runtimeSections.NextSection;
            }

            // Reached when the chain is exhausted, including when GetConfigSection returned null.
            return null;
        }
    }
}
