/*
 * Reports each WCF service behavior that exposes metadata over HTTP or HTTPS GET. Evaluate takes
 * the serviceBehaviors section and looks at every behavior child. It checks the two
 * serviceMetadata attributes separately. Each true value adds one finding, and every finding is
 * built against the same section. AddFinding creates the result list lazily.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Checks to see if serviceMetadata is enabled. The default is "false".
    /// Security Recommendation: Metadata should not be accidentally disabled/re-enabled or enabled on production.
    /// </summary>
    public class WCFMetaDataEnabledRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get; } = "wcf-metadata-enabled";

        public bool AppliesToLocations { get; } = false;

        public WCFMetaDataEnabledRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection current = webConfig.GetConfigSection(SectionName.ServiceBehaviors);
            // When there is no serviceBehaviors section, behaviors is null and the rule reports
            // nothing.
            XmlNodeList behaviors = current?.Node.SelectNodes("behavior");
            if (behaviors == null)
            {
                return null;
            }

            List<FindingSensors> findingSensorsList = null;

            // Take two behaviors, where the first has httpGetEnabled="true" and
            // httpsGetEnabled="True" and the second has neither. The result is a list of two
            // findings, and both point at the serviceBehaviors section.
            foreach (XmlNode behavior in behaviors)
            {
                XmlNode httpAttribute = behavior.SelectSingleNode("serviceMetadata/@httpGetEnabled");
                // A missing attribute yields null, which never equals "true". Only an explicit
                // true value, in any letter case, counts.
                if (string.Equals("true", httpAttribute != null ? httpAttribute.Value : null, StringComparison.OrdinalIgnoreCase))
                {
                    // Violation in http setting
                    FindingSensors sensors = _builder.Build("wcf-metadata-enabled", webConfig, current);
                    AddFinding(ref findingSensorsList, sensors);
                }

                XmlNode httpsAttribute = behavior.SelectSingleNode("serviceMetadata/@httpsGetEnabled");
                // This is checked independently of the HTTP attribute, so one behavior can add two
                // findings.
                if (string.Equals("true", httpsAttribute != null ? httpsAttribute.Value : null, StringComparison.OrdinalIgnoreCase))
                {
                    // Violation in https setting
                    FindingSensors sensors = _builder.Build("wcf-metadata-enabled", webConfig, current);
                    AddFinding(ref findingSensorsList, sensors);
                }
            }
            return findingSensorsList;
        }

        /// <summary>
        /// The list is created only on the first finding, so Evaluate returns null rather than an
        /// empty list when nothing is flagged. The ref parameter hands the new list back to the
        /// caller's variable.
        /// </summary>
        private static void AddFinding(ref List<FindingSensors> findingList, FindingSensors finding)
        {
            if (findingList == null)
            {
                findingList = new List<FindingSensors>();
            }

            findingList.Add(finding);
        }
    }
}
