/*
 * Reports an httpCookies section with httpOnlyCookies set to false in any case. It walks the
 * sections through NextSection and returns the first match as the single finding; null means none
 * matched.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class HttpOnlyDisabledRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "http-only-disabled";

        public bool AppliesToLocations => true;

        public HttpOnlyDisabledRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var httpCookiesSections = webConfig.GetConfigSection(SectionName.HttpCookies);

            while (httpCookiesSections is { })
            {
                var cookieNode = httpCookiesSections.Node;

                // The null-conditional chain turns a missing node or a missing attribute into
                // null, which fails the comparison below, so such a section is just skipped.
                var httpOnlyCookies = cookieNode?.Attributes?["httpOnlyCookies"];

                if (string.Equals("false", httpOnlyCookies?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, httpCookiesSections)
                    };
                }

                httpCookiesSections = httpCookiesSections.NextSection;
            }
            return null;
        }
    }
}
