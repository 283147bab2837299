/*
 * Reports a session state configuration that does not issue a new ID for an expired session, under
 * id "session-regenerate". Evaluate runs only for an application-root config and requires the
 * parsed section and the raw attribute text to agree. EvaluateWithOnlyXml looks only at the
 * attribute on the raw sessionState node.
 */
using System.Collections.Generic;
using System.Web.Configuration;

using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Resources.Scoring;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class SessionRegenRule : BaseWebConfigRule
    {
        public SessionRegenRule() : base("session-regenerate")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (!webConfigWrapper.IsApplicationRootWebConfig())
            {
                return;
            }
            else
            {
				SessionStateSection section = webConfigWrapper.GetSessionStateSection();

				// Two checks must pass: the parsed RegenerateExpiredSessionId must be false, and
				// VerifyAttributeValue must find the literal attribute with the value "false" in
				// the section's raw XML. A false that comes only from the parsed value is not
				// reported.
				if (!section.RegenerateExpiredSessionId &&
                     webConfigWrapper.VerifyAttributeValue(section.SectionInformation.GetRawXml(), "regenerateExpiredSessionId", "false"))
				{
                    var snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
                    FindingDTM finding = CreateFinding("session-regenerate", webConfigWrapper, snippet);
                    result.Add(finding);
				}
			}
		}

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.SessionState);

            var regenerateExpiredSessionId = attributes.Attributes["regenerateExpiredSessionId"];
            // The comparison is case-sensitive. An absent attribute or a value other than exactly
            // "false" produces no finding.
            if (regenerateExpiredSessionId != null && regenerateExpiredSessionId.Value == "false")
            {
                FindingDTM finding = CreateFinding("session-regenerate", webConfigWrapper, attributes.InnerXml);
                result.Add(finding);
            }
        }
	}
}
