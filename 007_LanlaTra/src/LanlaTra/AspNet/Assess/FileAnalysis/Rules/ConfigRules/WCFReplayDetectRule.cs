/*
 * Reports custom binding security settings that switch off replay detection. localServiceSettings
 * and localClientSettings are checked separately for detectReplays equal to false, in any case, so
 * one section can produce up to two findings, both built for that section. Only the section the
 * walk starts from is examined, because the loop body always returns, and the result is null when
 * neither setting matches.
 */
using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class WCFReplayDetectRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "wcf-detect-replays";
        public bool AppliesToLocations => false;

        public WCFReplayDetectRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var bindingsConfigSection = webConfig.GetConfigSection(SectionName.CustomBindingSecurity);
            for(IConfigSection section = bindingsConfigSection; section != null; section = section.InheritedParent)
            {
                List<FindingSensors> createdFindings = null;
                // A null section node makes both lookups null, so neither check matches and the
                // method returns null.
                var localServiceSettingsDetectXmlNode = section.Node?.SelectSingleNode("localServiceSettings/@detectReplays");
                if (string.Equals("false", localServiceSettingsDetectXmlNode?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    var finding = _builder.Build(Id, webConfig, section);
                    AddFinding(ref createdFindings, finding);
                }
               
                var localClientSettingsDetectXmlNode = section.Node?.SelectSingleNode("localClientSettings/@detectReplays");
                if (string.Equals("false", localClientSettingsDetectXmlNode?.Value, StringComparison.OrdinalIgnoreCase))
                {
                    var finding = _builder.Build(Id, webConfig, section);
                    AddFinding(ref createdFindings, finding);
                }
                return createdFindings;
            }
            return null;
        }

        /// <summary>
        /// Creates the list through the ref parameter only when a finding is added, keeping the
        /// null result for the case with no findings.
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
