/*
 * Reports httpCookies with HttpOnly cookies turned off. Evaluate reads the effective
 * HttpOnlyCookies flag and, when it is false, confirms in the section's raw XML that
 * httpOnlyCookies is written as false. EvaluateWithOnlyXml reads the attribute from the
 * httpCookies XML node.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class HttpOnlyDisabledRule : BaseWebConfigRule
    {
        public HttpOnlyDisabledRule() : base("http-only-disabled") { }

        public override bool AppliesToLocations()
        {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpCookiesSection = webConfigWrapper.GetHttpCookiesSection();
            // The flag can be false by default or through inheritance. The raw-XML check limits
            // the finding to a section that sets the attribute itself.
            if (!httpCookiesSection.HttpOnlyCookies)
            {
                var configFileText = webConfigWrapper.CreateSnippet(httpCookiesSection.SectionInformation.GetRawXml());
                if (webConfigWrapper.VerifyAttributeValue(httpCookiesSection.SectionInformation.GetRawXml(), "httpOnlyCookies", "false"))
                {
                    result.Add(CreateFinding("http-only-disabled", webConfigWrapper, configFileText));
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.HttpCookies);
            var attrNode = node.Attributes["httpOnlyCookies"];
            if (attrNode != null)
            {
                // Only the exact text "false" is reported; the node's InnerXml is the snippet.
                if (attrNode.Value == "false")
                {
                    result.Add(CreateFinding("http-only-disabled", webConfigWrapper, node.InnerXml));
                }
            }
        }
    }
}
