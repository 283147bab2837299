/*
 * Reports WCF service behaviors that include exception details in faults. Each behavior element
 * under the service behaviors section whose serviceDebug includeExceptionDetailInFaults is true
 * adds one finding built for the section. The result is decided inside the first section visited,
 * because the loop body returns in every case; inherited parents are never evaluated.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class WCFExceptionRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "wcf-exception-details";
        public bool AppliesToLocations => false;

        public WCFExceptionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var bindingsConfigSection = webConfig.GetConfigSection(SectionName.ServiceBehaviors);
            for (IConfigSection section = bindingsConfigSection; section != null; section = section.InheritedParent)
            {
                var behaviorsNodes = section.Node?.SelectNodes("behavior");
                // A null node list, which comes from a null section node, ends evaluation with no
                // findings.
                if (behaviorsNodes == null)
                {
                    return null;
                }
                // Created lazily so that a section with no matching behaviors returns null instead
                // of an empty list.
                List<FindingSensors> createdFindings = null;
                foreach (XmlNode behaviorNode in behaviorsNodes)
                {
                    var includeExceptionXmlNode = behaviorNode.SelectSingleNode("serviceDebug/@includeExceptionDetailInFaults");
                    if (string.Equals("true", includeExceptionXmlNode?.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        if (createdFindings == null)
                        {
                            createdFindings = new List<FindingSensors>();
                        }
                        createdFindings.Add(_builder.Build(Id, webConfig, section));
                    }
                }
                return createdFindings;
            }
            return null;
        }
    }
}
