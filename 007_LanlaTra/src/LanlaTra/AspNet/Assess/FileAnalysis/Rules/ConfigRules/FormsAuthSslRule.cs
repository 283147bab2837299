/*
 * Reports a formsAuthentication section with requireSSL set to false, ignoring case. It walks the
 * sections in order through NextSection and returns only the first match in a one-element list;
 * null means no match.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class FormsAuthSslRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "forms-auth-ssl";

        public bool AppliesToLocations => false;

        public FormsAuthSslRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors>? Evaluate(IWebConfigFile webConfig)
        {
            var authSections = webConfig.GetConfigSection(SectionName.FormsAuthentication);
            
            while (authSections is { })
            {
                var requireSslAttribute = authSections.Node.Attributes?["requireSSL"];

                // A section that omits requireSSL is not reported, and neither is a value like
                // "no"; only "false" is.
                if (requireSslAttribute is { } && string.Equals("false", requireSslAttribute.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors> 
                    {
                        _builder.Build(Id, webConfig, authSections)
                    };
                }

                authSections = authSections.NextSection;
            }

            return null;
        }
    }
}
