/*
 * Reports a sessionState section whose regenerateExpiredSessionId attribute is "false", ignoring
 * case. It checks the nearest section first and then each parent returned by
 * GetParentConfigSection. The first match yields a one-item list and no match yields null.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules
{
    public class SessionRegenRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;
        public string Id { get { return "session-regenerate"; } }

        public bool AppliesToLocations { get { return false; } }

        public SessionRegenRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var sessionNode = webConfig.GetConfigSection(SectionName.SessionState);
            var setting = sessionNode;

            while (setting != null)
            {
                var regenerateExpiredSessionIdAttribute = setting?.Node.Attributes?["regenerateExpiredSessionId"];

                // Any other value, including a missing attribute that compares as null, leaves
                // this level unreported and continues with the parent, so "FALSE" on a parent is
                // found even when the child says "true".
                if (string.Equals("false", regenerateExpiredSessionIdAttribute != null ? regenerateExpiredSessionIdAttribute.Value : null, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors> { _builder.Build(Id, webConfig, setting) };
                }

                setting = webConfig.GetParentConfigSection(setting);
            }

            return null;
        }
    }
}
