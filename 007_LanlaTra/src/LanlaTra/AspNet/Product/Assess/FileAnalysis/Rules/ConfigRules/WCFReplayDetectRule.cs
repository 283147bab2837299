/*
 * Reports custom binding security settings that turn replay detection off. The custom binding
 * security section is read, and its localServiceSettings and localClientSettings children are
 * checked separately. Each detectReplays set to false adds a finding built against that section,
 * so there can be zero, one or two findings. AddFinding creates the list only when the first
 * finding appears.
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
    /// Checks to see if replay detection is enabled. The default is "false".
    /// Security Recommendation: Replay detection should be enabled. Replay detection prevents a web service method with side effects from being called multiple times with the same input.
    /// <see href="https://msdn.microsoft.com/en-us/magazine/cc163419.aspx"/>
    /// </summary>
    public class WCFReplayDetectRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get; } = "wcf-detect-replays";

        public bool AppliesToLocations { get; } = false;

        public WCFReplayDetectRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection current = webConfig.GetConfigSection(SectionName.CustomBindingSecurity);
            // The body returns on its first pass, so the result comes only from the section that
            // GetConfigSection returns. A null section gives null.
            while (current != null)
            {
                XmlNode node = current.Node;

                List<FindingSensors> findingSensorsList = null;
                // This is an XPath query for the detectReplays attribute on the
                // localServiceSettings child. It returns null when the child or the attribute is
                // absent.
                XmlNode localService = node?.SelectSingleNode("localServiceSettings/@detectReplays");
                // Only an explicit false, in any letter case, is flagged. A missing attribute
                // compares as null and adds nothing.
                if (string.Equals("false", localService != null ? localService.Value : null, StringComparison.OrdinalIgnoreCase))
                {
                    FindingSensors finding = _builder.Build(Id, webConfig, current);
                    AddFinding(ref findingSensorsList, finding);
                }

                XmlNode local = node?.SelectSingleNode("localClientSettings/@detectReplays");
                // The client check is independent of the service check. If both are false, there
                // are two findings for the same section.
                if (string.Equals("false", local != null ? local.Value : null, StringComparison.OrdinalIgnoreCase))
                {
                    FindingSensors finding = _builder.Build(Id, webConfig, current);
                    AddFinding(ref findingSensorsList, finding);
                }
                // This is null when neither setting is false, and never an empty list.
                return findingSensorsList;
            }
            return null;
        }

        /// <summary>
        /// The list is created lazily and handed back through ref, so callers see null when nothing
        /// was added.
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
