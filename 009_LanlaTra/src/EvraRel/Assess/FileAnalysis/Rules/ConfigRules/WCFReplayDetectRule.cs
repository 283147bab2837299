/*
 * Looks up the custom binding security section and checks detectReplays under localServiceSettings
 * and under localClientSettings. It adds one finding for each of the two that is "false" in any
 * case, so a call yields none, one or two findings.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class WCFReplayDetectRule : IConfigFileRule
    {
        public string Id { get { return "wcf-detect-replays"; } }

        private readonly IConfigVulnerabilityBuilder _builder;

        public WCFReplayDetectRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection configSection = webConfig.GetConfigSection(SectionName.CustomBindingSecurity);
            if (configSection != null)
            {
                List<FindingSensors> findingSensorsList = null;
                // The attribute is selected as a node. A missing localServiceSettings element or a
                // missing attribute makes the pattern fail, so no finding is added.
                if (configSection.Node?.SelectSingleNode("localServiceSettings/@detectReplays") is XmlNode xmlNode1 &&
                    xmlNode1.Value.Equals("false", System.StringComparison.OrdinalIgnoreCase))
                {
                    FindingSensors findingSensors = _builder.Build(Id, webConfig, configSection);
                    Append(ref findingSensorsList, findingSensors);
                }

                // This is checked on its own, so a section where both service and client settings
                // turn off replay detection produces two findings with the same arguments.
                if (configSection.Node?.SelectSingleNode("localClientSettings/@detectReplays") is XmlNode xmlNode2 &&
                    xmlNode2.Value.Equals("false", System.StringComparison.OrdinalIgnoreCase))
                {
                    FindingSensors findingSensors = _builder.Build(Id, webConfig, configSection);
                    Append(ref findingSensorsList, findingSensors);
                }

                // Null, not empty, when neither setting is "false", including when the section
                // node itself is null.
                return findingSensorsList;
            }

            return null;
        }

        /// <summary>
        /// Allocates the list on the first call through the ref parameter, so an evaluation with no
        /// findings returns null.
        /// </summary>
        private static void Append(ref List<FindingSensors> x, FindingSensors findingSensors)
        {
            if (x == null)
                x = new List<FindingSensors>();

            x.Add(findingSensors);
        }
    }
}
