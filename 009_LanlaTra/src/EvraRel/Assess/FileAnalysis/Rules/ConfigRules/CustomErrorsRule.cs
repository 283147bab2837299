/*
 * Reports the first customErrors section in the chain whose mode attribute is "off", compared
 * without regard to case. It walks the sections linked through NextSection, starting from the one
 * the file returns. The result is a one-element list from the builder, or null when no section
 * matches.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Rule to check whether CustomErrors mode is turned off.
    /// 
    /// https://docs.microsoft.com/en-us/dotnet/api/system.web.configuration.customerrorscollection.mode?view=netframework-4.8
    /// </summary>
    public class CustomErrorsRule : IConfigFileRule
    {
        public string Id => "custom-errors-off";

        private readonly IConfigVulnerabilityBuilder builder;


        public CustomErrorsRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.CustomErrors);
            for (var cs = configSection; cs != default; cs = cs.NextSection)
            {
                // A section with no XML node ends the walk with no finding, even if later sections
                // exist.
                if (cs.Node == default)
                {
                    return default;
                }

                var attributes = cs.Node.Attributes;
                var attr = attributes != default ? attributes["mode"] : default;

                // A missing mode attribute gives a null value, which fails the comparison, so the
                // walk moves on to the next section.
                if (string.Equals("off", attr?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        builder.Build(Id, webConfig, cs)
                    };
                }
            }

            return default;
        }
    }
}
