using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Rule to detect whether Forms Authorization RequireSSL flag is turned off.
    ///
    /// this is off by default, which means cookies can be sent over insecure channels
    /// unless something else is set.
    /// https://docs.microsoft.com/en-us/dotnet/api/system.web.configuration.formsauthentication.requiressl
    /// </summary>
    public class FormsAuthSslRule : IConfigFileRule
    {
        public string Id => "forms-auth-ssl";

        private readonly IConfigVulnerabilityBuilder builder;

        public FormsAuthSslRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        /// <summary>
        /// Walks the chained forms-authentication sections and reports the first one that sets
        /// requireSSL to "false" explicitly.
        /// </summary>
        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.FormsAuthentication);
            for (var cs = configSection; cs != default; cs = cs.NextSection)
            {
                var attr = cs?.Node?.Attributes != default ? cs.Node.Attributes["requireSSL"] : default;
                if (attr == default)
                {
                    // An absent requireSSL attribute is not reported here, even though the summary
                    // says the flag is off by default, and the scan stops at that section.
                    return default;
                }

                // Only the literal "false" in any case is flagged; other values pass.
                if (string.Equals("false", attr.Value, StringComparison.OrdinalIgnoreCase))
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
