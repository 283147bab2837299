/*
 * Reports a trace section that sets enabled="true" together with localOnly="false", both compared
 * case-insensitively. Evaluate climbs from the nearest trace section through its parents and skips
 * levels that have no enabled attribute. At the first level that has one, a missing localOnly ends
 * the search with null and a matching pair returns a one-item list. Any other pair passes the walk
 * on to the parent.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules
{
    public class TraceEnabledRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;
        public string Id { get { return "trace-enabled"; } }

        public bool AppliesToLocations { get { return false; } }

        public TraceEnabledRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var traceNode = webConfig.GetConfigSection(SectionName.Trace);
            var setting = traceNode;

            while (setting != null)
            {
                var enabledAttribute = setting.Node.Attributes?["enabled"];
                // A level without the enabled attribute defers to the parent section.
                if (enabledAttribute == null)
                {
                    // no enabled setting at this level, check the parent.
                    setting = webConfig.GetParentConfigSection(setting);
                    continue;
                }

                // Attributes is read without a null check because the non-null enabled attribute
                // came from this same collection.
                var localOnlyAttribute = setting.Node.Attributes["localOnly"];
                if (localOnlyAttribute == null)
                {
                    // no localOnly setting, cannot be vulnerable.
                    return null;
                }

                // For example enabled="false" with localOnly="false" is not reported here and
                // moves on to the parent.
                if (string.Equals(enabledAttribute.Value, "true", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(localOnlyAttribute.Value, "false", StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors> { _builder.Build(Id, webConfig, setting) };
                }

                setting = webConfig.GetParentConfigSection(setting);
            }

            return null;
        }
    }
}
