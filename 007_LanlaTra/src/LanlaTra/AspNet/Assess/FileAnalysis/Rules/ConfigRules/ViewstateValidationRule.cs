/*
 * Reports pages sections that turn off the view state MAC. Walking from the section through its
 * inherited parents, the first with enableViewStateMac equal to false, in any case, yields a
 * single finding for that section, and null is returned when none matches.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class ViewstateValidationRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "viewstate-mac-disabled";
        public bool AppliesToLocations => true;

        public ViewstateValidationRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var pagesConfigSection = webConfig.GetConfigSection(SectionName.Pages);
            for (IConfigSection section = pagesConfigSection; section != null; section = section.InheritedParent)
            {
                var enableViewStateMacAttribute = section.Node?.Attributes?["enableViewStateMac"];
                // A null value from a missing node or attribute compares unequal, so the walk
                // moves on to the parent.
                if (string.Equals("false", enableViewStateMacAttribute?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, section)
                    };
                }
            }
            return null;
        }
    }
}
