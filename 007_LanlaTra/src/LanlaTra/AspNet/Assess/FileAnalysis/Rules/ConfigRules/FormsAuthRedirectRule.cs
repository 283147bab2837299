/*
 * Reports a formsAuthentication section with enableCrossAppRedirects set to true, ignoring case,
 * by walking each section through NextSection. The first such section is the single finding, and
 * null means none was found.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class FormsAuthRedirectRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "forms-auth-redirect";

        public bool AppliesToLocations => false;

        public FormsAuthRedirectRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var authSections = webConfig.GetConfigSection(SectionName.FormsAuthentication);

            while (authSections is { })
            {
                var crossAppRedirecAttribute = authSections.Node.Attributes?["enableCrossAppRedirects"];

                // A missing attribute, or any value other than "true" (such as "false" or "yes"),
                // moves on to the next section.
                if (crossAppRedirecAttribute is { } && string.Equals("true", crossAppRedirecAttribute.Value, StringComparison.OrdinalIgnoreCase))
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
