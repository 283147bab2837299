/*
 * Reports pages sections that turn off view state encryption. The section and its inherited
 * parents are checked in order, and the first whose viewStateEncryptionMode equals Never, in any
 * case, yields a one-item list built for that section; otherwise the result is null.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class ViewstateEncryptionRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "viewstate-encryption-disabled";
        public bool AppliesToLocations => true;

        public ViewstateEncryptionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var pagesConfigSection = webConfig.GetConfigSection(SectionName.Pages);
            for (IConfigSection section = pagesConfigSection; section != null; section = section.InheritedParent)
            {
                // A missing node or attribute gives a null value, which string.Equals treats as
                // unequal, so such sections are skipped rather than throwing.
                var enableViewStateMacAttribute = section.Node?.Attributes?["viewStateEncryptionMode"];
                if (string.Equals("never", enableViewStateMacAttribute?.Value, StringComparison.OrdinalIgnoreCase))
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
