/*
 * Reports a finding when HTTP header checking is turned off in httpRuntime. Evaluate uses the
 * loaded section, and EvaluateWithOnlyXml uses the parsed httpRuntime node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class HeaderCheckingDisabledRule : BaseWebConfigRule
    {
        public HeaderCheckingDisabledRule() : base("header-checking-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            HttpRuntimeSection httpRuntimeSection = webConfigWrapper.GetHttpRuntimeSection();
            // A false effective value alone is not reported; the wrapper must also find
            // enableHeaderChecking="false" in this section's raw XML.
            if (!httpRuntimeSection.EnableHeaderChecking)
            {
                if (webConfigWrapper.VerifyAttributeValue(httpRuntimeSection.SectionInformation.GetRawXml(), "enableHeaderChecking", "false"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(httpRuntimeSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("header-checking-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpRuntimeNode = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
            // A missing httpRuntime node ends the check with no finding.
            if (httpRuntimeNode == null)
            {
                return;
            }
            var enableHeaderCheckingAttributeNode = httpRuntimeNode.Attributes["enableHeaderChecking"];
            // A missing attribute leaves the default in place, so nothing is reported. Only an
            // exact, case-sensitive "false" adds a finding.
            if (enableHeaderCheckingAttributeNode != null)
            {
                if (enableHeaderCheckingAttributeNode.Value == "false")
                {
                    string snippet = httpRuntimeNode.InnerXml; // node is already a snippet
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("header-checking-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }
    }
}
