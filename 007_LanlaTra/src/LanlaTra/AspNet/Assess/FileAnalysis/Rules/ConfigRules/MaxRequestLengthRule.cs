/*
 * Reports an httpRuntime section whose maxRequestLength parses as an integer above 4096. It walks
 * the sections through NextSection and returns the first one found as the single finding; null
 * means none.
 */
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class MaxRequestLengthRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "max-request-length";

        public bool AppliesToLocations => false;

        public MaxRequestLengthRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var runtimeSections = webConfig.GetConfigSection(SectionName.HttpRuntime);

            while (runtimeSections is { })
            {
                var maxRequestLength = runtimeSections.Node.Attributes?["maxRequestLength"];

                // A section with no maxRequestLength attribute stops the scan with no finding, and
                // later sections are not checked.
                if (maxRequestLength is null)
                {
                    return null;
                }
                
                string attributeValue = maxRequestLength.Value;

                // For example, 8192 is reported and 4096 is not; a non-numeric or out-of-range
                // value fails TryParse and moves on to the next section.
                if (int.TryParse(attributeValue, out var length) && length > 4096)
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, runtimeSections)
                    };
                }

                runtimeSections = runtimeSections.NextSection;
            }

            return null;
        }
    }
}
