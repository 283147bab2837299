using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Checks to see if the viewstate is checked for message authentication code (MAC). The default is "true".
    /// Security Recommendation: MAC should not be disabled because attacks against Web Forms viewstate require a padding-oracle.
    /// <see href="https://www.contextis.com/resources/white-papers/testing-net-solutions-for-padding-oracle-vulnerability/"/>
    /// </summary>
    public class ViewstateValidationRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get; } = "viewstate-mac-disabled";

        public bool AppliesToLocations { get; } = true;

        public ViewstateValidationRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // Returns at most one finding, which points at the first pages section, nearest first,
            // that turns the MAC check off.
            IConfigSection current = webConfig.GetConfigSection(SectionName.Pages);
            while (current != null)
            {
                XmlAttribute enable = current.Node?.Attributes?["enableViewStateMac"];

                // Any level up the chain with enableViewStateMac="false" produces a finding, even
                // if a closer level sets "true". A missing attribute never matches.
                if (string.Equals("false", enable != null ? enable.Value : null, StringComparison.OrdinalIgnoreCase))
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
