/*
 * Reports a finding when cookies are not marked HttpOnly. Evaluate checks the loaded httpCookies
 * section, and EvaluateWithOnlyXml checks the parsed httpCookies node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class HttpOnlyDisabledRule : BaseWebConfigRule
    {
        public HttpOnlyDisabledRule() : base("http-only-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            HttpCookiesSection httpCookiesSection = webConfigWrapper.GetHttpCookiesSection();
            // A false effective value is reported only if the wrapper also finds
            // httpOnlyCookies="false" written in this section's raw XML.
            if (!httpCookiesSection.HttpOnlyCookies)
            {
                if (webConfigWrapper.VerifyAttributeValue(httpCookiesSection.SectionInformation.GetRawXml(), "httpOnlyCookies", "false"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(httpCookiesSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("http-only-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpCookiesNode = webConfigWrapper.GetNodeForSection(SectionName.HttpCookies);
            // The attribute is read straight from the node returned for httpCookies.
            var requireHttpOnlyAttributeNode = httpCookiesNode.Attributes["httpOnlyCookies"];
            // No attribute means no finding. A present value must equal "false" exactly, with case
            // sensitivity, to be reported.
            if (requireHttpOnlyAttributeNode != null)
            {
                if (requireHttpOnlyAttributeNode.Value == "false")
                {
                    string snippet = httpCookiesNode.InnerXml; // node is already a snippet
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("http-only-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }
    }
}
