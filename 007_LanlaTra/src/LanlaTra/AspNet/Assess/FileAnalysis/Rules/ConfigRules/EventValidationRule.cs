/*
 * Reports a pages section that sets enableEventValidation to "false" in any case. It scans the
 * pages sections in chain order and stops at the first match, which becomes the single finding;
 * null is returned when none match.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class EventValidationRule : IConfigFileRule
    {
        public IConfigVulnerabilityBuilder _builder;

        public string Id => "event-validation-disabled";

        public bool AppliesToLocations => false;

        public EventValidationRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors>? Evaluate(IWebConfigFile webConfig)
        {
            var pagesSections = webConfig.GetConfigSection(SectionName.Pages);
            
            while (pagesSections is { })
            {
                var eventValidationAttribute = pagesSections.Node.Attributes?["enableEventValidation"];

                // A missing attribute counts as no finding for that section, and the loop goes on
                // to NextSection; only the literal "false" triggers a report.
                if (eventValidationAttribute is { } && string.Equals("false", eventValidationAttribute.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, pagesSections)
                    };
                }
                
                pagesSections = pagesSections.NextSection;
            }

            return null;
        }
    }
}
