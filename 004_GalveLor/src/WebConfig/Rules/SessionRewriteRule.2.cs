/*
 * Flags session state and forms authentication settings that do not use cookies. Evaluate reads
 * the parsed configuration objects and acts only on the application root file. It needs each
 * effective setting to be confirmed by a second check on the file before it adds a finding tagged
 * with the section it came from. EvaluateWithOnlyXml reads only the sessionState node's cookieless
 * attribute. Every finding carries the rule key session-rewriting.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    internal class SessionRewriteRule : BaseWebConfigRule
    {
        public SessionRewriteRule()
            : base("session-rewriting")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                SessionStateSection sessionConfig = webConfigWrapper.GetSessionStateSection();
                // Two gates must agree: the effective Cookieless mode is not UseCookies, and the
                // section's raw XML passes the wrapper's check that cookieless is not usecookies.
                if (sessionConfig.Cookieless != HttpCookieMode.UseCookies && 
                    webConfigWrapper.VerifyAttributeValueIsNot(sessionConfig.SectionInformation.GetRawXml(), "cookieless", "usecookies"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(sessionConfig.SectionInformation.GetRawXml());
                    var finding = CreateFinding("session-rewriting", webConfigWrapper, snippet);
                    finding.Properties.Add("section", "sessionState");
                    result.Add(finding);
                }

                // The forms check is gated on the FormsAuth node being found by reading the file,
                // and its snippet is taken from the whole authentication section.
                if (webConfigWrapper.GetFormsConfiguration().Cookieless != HttpCookieMode.UseCookies &&
                    webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth))
                {
                    string snippet = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                    var finding = CreateFinding("session-rewriting", webConfigWrapper, snippet);
                    finding.Properties.Add("section", "forms");
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode sessionStateNode = webConfigWrapper.GetNodeForSection(SectionName.SessionState);

            XmlAttribute cookielessAttribute = sessionStateNode.Attributes["cookieless"];
            // A missing attribute yields no finding; otherwise the value is compared with
            // UseCookies as an exact, case-sensitive string, and the node's InnerXml becomes the
            // snippet without passing through CreateSnippet.
            if (cookielessAttribute != null && cookielessAttribute.Value != "UseCookies")
            {
                var finding = CreateFinding("session-rewriting", webConfigWrapper, sessionStateNode.InnerXml);
                finding.Properties.Add("section", "sessionState");
                result.Add(finding);
            }
        }
    }
}
