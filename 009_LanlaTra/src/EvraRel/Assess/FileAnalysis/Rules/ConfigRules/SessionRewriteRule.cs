/*
 * Reports a finding when the sessionState section or one of its parents sets cookieless to any
 * value other than UseCookies, compared without regard to case.
 */
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class SessionRewriteRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "session-rewriting";

        public SessionRewriteRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // A section without cookieless, or with UseCookies, passes the search to its parent. A
            // value such as UseUri or AutoDetect higher up is therefore still reported, against
            // the section that holds it.
            for (var section = webConfig.GetConfigSection(SectionName.SessionState); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["cookieless"];

                if (attribute != null)
                {
                    if (string.Equals("UseCookies", attribute.Value, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return new List<FindingSensors>
                    {
                        builder.Build(Id, webConfig, section)
                    };
                }
            }
            return null;
        }
    }
}
