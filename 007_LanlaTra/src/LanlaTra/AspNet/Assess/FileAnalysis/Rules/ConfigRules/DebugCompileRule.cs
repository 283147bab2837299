/*
 * Reports a compilation section with debug set to true in any case. It walks every compilation
 * section in order via NextSection and returns only the first match as a one-item list; null means
 * no match.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class DebugCompileRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "compilation-debug";

        public bool AppliesToLocations => false;

        public DebugCompileRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// Returns null rather than an empty list when nothing matches.
        /// </summary>
        public List<FindingSensors>? Evaluate(IWebConfigFile webConfig)
        {
            var compilationSections = webConfig.GetConfigSection(SectionName.Compilation);

            while (compilationSections is { })
            {
                var debugAttribute = compilationSections.Node.Attributes?["debug"];

                // Sections without the attribute, or with values such as "false" or "1", fall
                // through to the next section.
                if (debugAttribute is { } && string.Equals("true", debugAttribute.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, compilationSections)
                    };
                }

                compilationSections = compilationSections.NextSection;
            }

            return null;
        }
    }
}
