/*
 * Reports an httpRuntime section whose sendCacheControlHeader attribute is false. It walks the
 * chain of httpRuntime sections from GetConfigSection through NextSection. The first matching
 * section becomes the one finding in the returned list, and null means no section matched.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class CacheControlHeaderRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "cache-control-disabled";

        public bool AppliesToLocations => true;

        public CacheControlHeaderRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var httpRuntime = webConfig.GetConfigSection(SectionName.HttpRuntime);
            
            while (httpRuntime is {})
            {
               var configNode = httpRuntime.Node;

               // A section with no node ends the whole scan with no finding, even if later
               // sections would match.
               if (configNode is not { })
               {
                   return null;
               }
               
               var sendCacheControlHeader = configNode.Attributes?["sendCacheControlHeader"];

               // A section without the attribute is skipped, so a later section that sets
               // it to false is still reported.
               if (sendCacheControlHeader is null)
               {
                   httpRuntime = httpRuntime.NextSection;
                   continue;
               }

               var node = sendCacheControlHeader.Value;

                // The match ignores case, so "False" or "FALSE" is reported; any other value,
                // including "0", moves on to the next section.
                if (string.Equals("false", node, StringComparison.OrdinalIgnoreCase))
                {
                    return new List<FindingSensors>
                    {
                        _builder.Build(Id, webConfig, httpRuntime)
                    };
                }
                
                httpRuntime = httpRuntime.NextSection;
            }

            return null;
        }
    }
}
