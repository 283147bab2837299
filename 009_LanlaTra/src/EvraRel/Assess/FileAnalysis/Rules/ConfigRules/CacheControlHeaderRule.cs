using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Rule to check whether headers are being sent and whether cache-control for those has been disbabled. 
    ///
    /// We want to ensure cache control headers are always being sent.
    /// https://docs.microsoft.com/en-us/dotnet/api/system.web.configuration.httpruntimesection.sendcachecontrolheader
    /// </summary>
    public class CacheControlHeaderRule : IConfigFileRule
    {
        public string Id => "cache-control-disabled";

        private readonly IConfigVulnerabilityBuilder builder;

        public CacheControlHeaderRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        /// <summary>
        /// Walks the chained httpRuntime sections and returns a single finding for the first one
        /// that sets sendCacheControlHeader to false.
        /// </summary>
        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.HttpRuntime);
            for (var cs = configSection; cs != default; cs = cs.NextSection)
            {
                // A section without a node ends the whole scan, so later sections in the chain are
                // never checked.
                if (cs.Node == default)
                {
                    return default;
                }

                var attributes = cs.Node.Attributes;
                var attr = attributes != default ? attributes["sendCacheControlHeader"] : default;
                // A section that leaves the attribute unset is skipped, so a later section that
                // sets it to false is still reported.
                if (attr == default)
                {
                    continue;
                }

                var val = attr.Value;

                if (string.Equals("false", val, StringComparison.OrdinalIgnoreCase))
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
