/*
 * Reports the httpRuntime setting that enables the version header. It checks the section and then
 * each inherited parent, and returns a single finding for the first section whose
 * enableVersionHeader is true, in any case, or null when none is found.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class VersionHeaderRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "version-header-enabled";
        public bool AppliesToLocations => true;

        public VersionHeaderRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var httpRuntimeSection = webConfig.GetConfigSection(SectionName.HttpRuntime);
            for (IConfigSection section = httpRuntimeSection; section != null; section = section.InheritedParent)
            {
                // Attributes is null for nodes that are not elements, so the null-conditional
                // leaves the attribute null and the section is skipped; a value other than true
                // lets the walk continue to the parent.
                var versionHeaderAttribute = section.Node.Attributes?["enableVersionHeader"];
                if (versionHeaderAttribute != null)
                {
                    if (string.Equals("true", versionHeaderAttribute.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        return new List<FindingSensors>
                        {
                            _builder.Build(Id, webConfig, section)
                        };
                    }
                }
            }
            return null;
        }
    }
}
