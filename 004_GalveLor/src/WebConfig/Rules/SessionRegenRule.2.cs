/*
 * Reports a finding when expired session IDs are not regenerated. Evaluate applies only to the
 * application root file, and EvaluateWithOnlyXml reads the attribute on the parsed sessionState
 * node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class SessionRegenRule : BaseWebConfigRule
    {
        public SessionRegenRule() : base("session-regenerate") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // Files other than the application root are skipped and produce no finding.
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                SessionStateSection sessStateSection = webConfigWrapper.GetSessionStateSection();
                // A false effective value must be backed by regenerateExpiredSessionId="false" in
                // this section's raw XML before a finding is added.
                if (!sessStateSection.RegenerateExpiredSessionId)
                {
                    if (webConfigWrapper.VerifyAttributeValue(sessStateSection.SectionInformation.GetRawXml(), "regenerateExpiredSessionId", "false"))
                    {
                        string snippet = webConfigWrapper.CreateSnippet(sessStateSection.SectionInformation.GetRawXml());
                        FindingDTM finding = BaseWebConfigRule.CreateFinding("session-regenerate", webConfigWrapper, snippet);
                        result.Add(finding);
                    }
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var sessStateNode = webConfigWrapper.GetNodeForSection(SectionName.SessionState);
            var regenAttr = sessStateNode.Attributes["regenerateExpiredSessionId"];
            // Only an exact, case-sensitive "false" is reported. This path does not check for the
            // root file.
            if (regenAttr != null && regenAttr.Value == "false")
            {
                string snippet = sessStateNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("session-regenerate", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
