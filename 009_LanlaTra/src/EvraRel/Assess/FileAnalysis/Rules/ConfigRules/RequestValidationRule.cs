/*
 * Reports a finding when request validation is off. That is the case when the nearest httpRuntime
 * section sets requestValidationMode to exactly 0.0, or sets a mode below 4 while the pages
 * section sets validateRequest to false. Every path in the loop body returns, so parent sections
 * are never consulted, and a missing requestValidationMode means no finding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class RequestValidationRule : IConfigFileRule
    {
        public string Id => "request-validation-disabled";

        private readonly IConfigVulnerabilityBuilder builder;

        public RequestValidationRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            for (var section = webConfig.GetConfigSection(SectionName.HttpRuntime); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["requestValidationMode"];

                if (attribute == null)
                {
                    return null;
                }

                // This exact-text test runs before parsing, so only 0.0 reports here; 0 or 0.00
                // fall through to the numeric path and the pages check.
                if (attribute.Value == "0.0")
                {
                    return new List<FindingSensors>
                    {
                        builder.Build(Id, webConfig, section)
                    };
                }

                // Invariant culture parses 2.0 the same under every locale; text that does not
                // parse ends with no finding.
                if (!double.TryParse(attribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double mode))
                {
                    return null;
                }

                if (mode >= 4d)
                {
                    return null;
                }

                // For a mode such as 2.0, the outcome rests on pages, and the finding is built
                // against the pages section rather than httpRuntime.
                var pages = webConfig.GetConfigSection(SectionName.Pages);
                var validateRequest = pages?.Node.Attributes?["validateRequest"];

                if (validateRequest == null)
                {
                    return null;
                }

                if (string.Equals("false", validateRequest.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        builder.Build(Id, webConfig, pages)
                    };
                }

                return null;
            }
            return null;
        }
    }
}
