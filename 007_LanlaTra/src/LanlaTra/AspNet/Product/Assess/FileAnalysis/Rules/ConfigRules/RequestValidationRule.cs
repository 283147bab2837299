using System;
using System.Collections.Generic;
using System.Globalization;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Flags request validation switched off through httpRuntime, walking from this file's section
    /// up through parent sections until one sets requestValidationMode.
    /// </summary>
    public class RequestValidationRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get { return "request-validation-disabled"; } }

        public bool AppliesToLocations { get { return true; } }

        public RequestValidationRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var runtime = webConfig.GetConfigSection(SectionName.HttpRuntime);

            while (runtime != null)
            {
                var requestValidationNode = runtime.Node.Attributes?["requestValidationMode"];
                if (requestValidationNode != null)
                {
                    // This attribute was introduced in .NET Framework 2.0.
                    // If the attribute is missing in 2.0, the compiler will default to version 1.0.
                    // If the requestValidationMode doesn't match a format .NET will parse, the compiler is happy and continues using 1.0.
                    double version;
                    // The literal "0.0" is matched as text before any parsing and reported against
                    // the httpRuntime section itself.
                    if (requestValidationNode.Value == "0.0")
                    {
                        return new List<FindingSensors> { _builder.Build(Id, webConfig, runtime) };
                    }
                    // Parsing uses the invariant culture so "2.0" reads as two on any machine; a
                    // value that fails to parse ends the walk with no finding.
                    if (double.TryParse(requestValidationNode.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out version))
                    {
                        // For example "2.0" or "3.5" fall below 4.0, while "4.0" and "4.5" skip
                        // the pages check.
                        if (version < 4.0)
                        {
                            // 2.0 and 3.0 will take this form, to enable insecure behavior, it only takes effect if
                            // validateRequest="false" is also present in the Page directive.
                            var pages = webConfig.GetConfigSection(SectionName.Pages);
                            var pagesValue = pages?.Node.Attributes?["validateRequest"];

                            if (pagesValue != null &&
                                string.Equals(pagesValue.Value, "false", StringComparison.OrdinalIgnoreCase))
                            {
                                // The finding points at the pages section, where validateRequest
                                // is set, rather than at httpRuntime.
                                return new List<FindingSensors> { _builder.Build(Id, webConfig, pages) };
                            }
                        }
                        // .NET 4.0 and and above will ignore requestValidationMode in web.config/machine.config
                        return null;
                    }
                    return null;
                }
                // Only reached when this level has no requestValidationMode; the nearest level
                // that sets it decides the result.
                runtime = webConfig.GetParentConfigSection(runtime);
            }
            // .NET 1.x applications don't even have requestValidationMode and validation was enabled.
            return null;
        }
    }
}
