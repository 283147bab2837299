using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Checks to see if the viewstate is encrypted. The default is "Auto".
    /// Security Recommendation: Viewstate encryption should be turned on. Disabling viewstate encryption will make attacks easier on users.
    /// <see href="https://msdn.microsoft.com/en-us/library/ms998288.aspx"/>
    /// </summary>
    public class ViewstateEncryptionRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get; } = "viewstate-encryption-disabled";

        public bool AppliesToLocations { get; } = true;

        public ViewstateEncryptionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // Starts at the nearest pages section and climbs through its parents. The first level
            // that disables encryption is reported, and that section is passed to the builder.
            IConfigSection current = webConfig.GetConfigSection(SectionName.Pages);
            while (current != null)
            {
                // The match is case-insensitive, so "Never" and "NEVER" also count. A missing
                // attribute gives null, which never matches.
                XmlAttribute mode = current.Node?.Attributes?["viewStateEncryptionMode"];
                // Unlike the version header rule, a level set to something other than "never" does
                // not end the walk. A parent saying "never" is still reported even if a child sets
                // "Always".
                if (string.Equals("never", mode != null ? mode.Value : null, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, current)
                    }; // Violation
                }

                current = current.Parent;
            }

            return null; // No violation
        }
    }
}
