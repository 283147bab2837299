using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Checks to see if the version header is enabled. The default is true.
    /// Security Recommendation: Version header should be turned off. Disabling version header will make it harder for attackers to enumerate system vulnerabilities.
    /// <see href="https://support.microsoft.com/en-us/kb/3034096"/>
    /// </summary>
    public class VersionHeaderRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get; } = "version-header-enabled";
        public bool AppliesToLocations { get; } = true;

        public VersionHeaderRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // Walks from the nearest httpRuntime section up through its parents, so a child
            // setting overrides an inherited one. If no level sets the attribute, no finding is
            // reported even though the framework default sends the header.
            IConfigSection current = webConfig.GetConfigSection(SectionName.HttpRuntime);
            while (current != null)
            {
                XmlAttribute enableVersionHeader = current.Node?.Attributes?["enableVersionHeader"];
                if (enableVersionHeader != null)
                {
                    // Only the closest level that sets enableVersionHeader decides the result. A
                    // "false" there stops the walk, so a "true" in a parent is never reported.
                    if (string.Equals("true", enableVersionHeader.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        return new List<FindingSensors>
                        {
                            _builder.Build(Id, webConfig, current)
                        }; // Violation
                    }

                    return null;  // No violation
                }

                current = current.Parent;
            }

            return null;
        }
    }
}
