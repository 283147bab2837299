using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Checks to see if WCF exception details are included in faults. The default is "false".
    /// Security Recommendation: The includeExceptionDetailInFaults should not be set to "true". WCF will send debug information in response to default exceptions. This information aids attackers.
    /// </summary>
    public class WCFExceptionRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get; } = "wcf-exception-details";

        public bool AppliesToLocations { get; } = false;

        public WCFExceptionRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection current = webConfig.GetConfigSection(SectionName.ServiceBehaviors);
            // Only the nearest serviceBehaviors section is read; parents are not walked. If the
            // section or its node is missing, the rule returns null rather than an empty list.
            XmlNodeList behaviors = current?.Node?.SelectNodes("behavior");
            if (behaviors == null)
            {
                return null;
            }

            // The list stays null until a violation is found, so callers get null, not an empty
            // list, when nothing matches.
            List<FindingSensors> findingSensorsList = null;

            foreach (XmlNode behavior in behaviors)
            {
                XmlNode exceptionAttribute = behavior.SelectSingleNode("serviceDebug/@includeExceptionDetailInFaults");
                if (string.Equals("true", exceptionAttribute != null ? exceptionAttribute.Value : null, StringComparison.OrdinalIgnoreCase))
                {
                    // Violation
                    if (findingSensorsList == null)
                    {
                        findingSensorsList = new List<FindingSensors>();
                    }

                    // Each offending behavior adds its own finding, but every finding points at
                    // the enclosing section rather than at that behavior.
                    findingSensorsList.Add(_builder.Build(Id, webConfig, current));
                }
            }

            return findingSensorsList;
        }
    }
}
