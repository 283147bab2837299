/*
 * Reports a finding when the httpCookies section the file resolves to sets httpOnlyCookies to
 * false, compared without regard to case.
 */
using System;
using System.Collections.Generic;

using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class HttpOnlyDisabledRule : IConfigFileRule
    {
        public string Id => "http-only-disabled";

        private readonly IConfigVulnerabilityBuilder builder;

        public HttpOnlyDisabledRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // Every path through the body returns, so only the first section is examined and its
            // parents are never reached; an absent attribute yields no finding.
            for (var section = webConfig.GetConfigSection(SectionName.HttpCookies); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["httpOnlyCookies"];

                // A missing attribute gives a null value, which fails the comparison and leads to
                // the null result below.
                if (string.Equals("false", attribute?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        builder.Build(Id, webConfig, section)
                    };
                }

                return null;
            }

            return null;
        }
    }
}
