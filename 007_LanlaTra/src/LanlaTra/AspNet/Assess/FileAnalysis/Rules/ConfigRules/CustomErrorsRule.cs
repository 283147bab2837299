/*
 * Reports a customErrors section whose mode is off, ignoring case, by walking the section chain
 * from GetConfigSection through NextSection. The first such section is returned as a single
 * finding, and null means none.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class CustomErrorsRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "custom-errors-off";

        public bool AppliesToLocations => true;

        public CustomErrorsRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var customErrorsSections = webConfig.GetConfigSection(SectionName.CustomErrors);

            while (customErrorsSections is { })
            {
                var mode = customErrorsSections.Node.Attributes?["mode"];

                // A missing mode attribute gives a null value here, which never equals "off", so
                // that section is simply passed over.
                if (string.Equals("off", mode?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, customErrorsSections)
                    };
                }

                customErrorsSections = customErrorsSections.NextSection;
            }

            return null;
        }
    }
}
