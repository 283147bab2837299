/*
 * Reports an httpRuntime maxRequestLength above 4096. Evaluate compares the loaded section's
 * value, and EvaluateWithOnlyXml parses the attribute from the httpRuntime node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class MaxRequestLengthRule : BaseWebConfigRule
    {
        public MaxRequestLengthRule() : base("max-request-length")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            HttpRuntimeSection httpRuntimeSection = webConfigWrapper.GetHttpRuntimeSection();
            // maxRequestLength is measured in kilobytes, so 4096 equals 4 MB. A value of 8192 is
            // reported, while 4096 itself is not.
            if (httpRuntimeSection.MaxRequestLength > 4096)
            {
                // The wrapper must also find a raw-XML maxRequestLength above 4096 before a
                // finding is added.
                if (webConfigWrapper.VerifyAttributeValueIsGreaterThan(httpRuntimeSection.SectionInformation.GetRawXml(), 4096, "maxRequestLength"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(httpRuntimeSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("max-request-length", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpRuntimeNode = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
            // Without an httpRuntime node there is nothing to compare.
            if (httpRuntimeNode == null)
            {
                return;
            }
            var maxRequestLengthAttr = httpRuntimeNode.Attributes["maxRequestLength"];
            int intValue;
            if (maxRequestLengthAttr != null)
            {
                // Text that is not a number fails TryParse and is skipped. "10240" parses, exceeds
                // 4096 and produces a finding.
                if (int.TryParse(maxRequestLengthAttr.Value, out intValue) && intValue > 4096)
                {
                    string snippet = httpRuntimeNode.InnerXml; // node is already a snippet
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("max-request-length", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }
    }
}
