/*
 * Walks the compilation sections linked through NextSection and reports the first whose debug
 * attribute is "true", ignoring case. The finding is returned as a one-element list built by the
 * builder; otherwise the method returns null.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Rule to check whether debug compile mode is turned on.
    ///
    /// https://docs.microsoft.com/en-us/dotnet/api/system.web.configuration.compilationsection
    /// </summary>
    public class DebugCompileRule : IConfigFileRule
    {
        /// <summary>
        /// Identifier carried by findings from this rule.
        /// </summary>
        public string Id => "compilation-debug";

        private readonly IConfigVulnerabilityBuilder builder;

        public DebugCompileRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.Compilation);
            for (var cs = configSection; cs != default; cs = cs.NextSection)
            {
                // The null-conditionals turn a missing node or attribute collection into a null
                // attribute instead of an exception.
                var attr = cs?.Node?.Attributes != default ? cs.Node.Attributes["debug"] : default;
                // A section without a debug attribute stops the walk with no finding. Later
                // sections are therefore checked only while each earlier one sets debug to a value
                // other than true, such as "false".
                if (attr == default)
                {
                    return default;
                }

                if (string.Equals("true", attr.Value, StringComparison.OrdinalIgnoreCase))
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
