/*
 * Reports a sessionState section whose cookieless attribute is present and holds anything other
 * than "UseCookies". It walks from the nearest section through its parents and returns a one-item
 * list for the first such level, or null.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules
{
    public class SessionRewriteRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;
        public string Id { get { return "session-rewriting"; } }

        public bool AppliesToLocations { get { return false; } }

        public SessionRewriteRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var sessionNode = webConfig.GetConfigSection(SectionName.SessionState);
            var setting = sessionNode;

            while (setting != null)
            {
                var cookielessAttribute = setting?.Node.Attributes?["cookieless"];

                // For example cookieless="UseUri" or "AutoDetect" is reported, while "usecookies"
                // passes because the match ignores case; a level without the attribute defers to
                // its parent.
                if (cookielessAttribute != null &&
                    !string.Equals("UseCookies", cookielessAttribute.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors> {_builder.Build(Id, webConfig, setting)};
                }

                setting = webConfig.GetParentConfigSection(setting);
            }

            return null;
        }
    }
}
