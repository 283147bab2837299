/*
 * Reports cookieless, URL-rewritten identifiers under id "session-rewriting". Each finding carries
 * a "section" property that tells the session-state case from the forms-authentication case.
 * Evaluate runs only for an application-root config and can add up to two findings, one for each
 * case. EvaluateWithOnlyXml checks only the sessionState node, so it adds at most one finding.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;

using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Resources.Scoring;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class SessionRewriteRule : BaseWebConfigRule
    {
        public SessionRewriteRule() : base("session-rewriting")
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

                string snippet;
                FindingDTM finding;

                // The parsed Cookieless mode must be something other than UseCookies.
                // VerifyAttributeValueIsNot must also agree after it checks the "cookieless"
                // attribute in the raw XML against "usecookies".
                if (section.Cookieless != HttpCookieMode.UseCookies &&
                    webConfigWrapper.VerifyAttributeValueIsNot(section.SectionInformation.GetRawXml(), "cookieless", "usecookies"))
				{
                    snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
                    finding = CreateFinding("session-rewriting", webConfigWrapper, snippet);
                    // Both findings share the rule id, so this property is the only thing that
                    // marks which element caused the finding.
                    finding.Properties.Add("section", "sessionState");
                    result.Add(finding);
				}

                // This check is independent of the session-state check, and both can add findings
                // in one call. The snippet comes from the authentication section's raw XML because
                // the forms settings are read through that section.
                if (webConfigWrapper.GetFormsConfiguration().Cookieless != HttpCookieMode.UseCookies &&
                    webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth))
                {
                    snippet = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                    finding = CreateFinding("session-rewriting", webConfigWrapper, snippet);
                    finding.Properties.Add("section", "forms");
                    result.Add(finding);
                }
			}
		}

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.SessionState);
            var timeoutAttribute = attributes.Attributes["cookieless"];
            // Any value other than the exact text "UseCookies", such as "UseUri" or "AutoDetect",
            // adds a finding. A missing attribute adds nothing.
            if (timeoutAttribute != null && timeoutAttribute.Value != "UseCookies")
            {
                FindingDTM finding = CreateFinding("session-rewriting", webConfigWrapper, attributes.InnerXml);
                finding.Properties.Add("section", "sessionState");
                result.Add(finding);
            }

            // forms.cookieless unavailable as an unparsed field using XML.
        }
	}
}
