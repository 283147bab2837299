/*
 * Reports httpRuntime with header checking turned off. Evaluate reads the effective
 * EnableHeaderChecking and, when it is false, checks the section's raw XML for
 * enableHeaderChecking="false" before adding a finding. EvaluateWithOnlyXml reads the same
 * attribute from the httpRuntime XML node.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class HeaderCheckingDisabledRule : BaseWebConfigRule
    {
        public HeaderCheckingDisabledRule() : base("header-checking-disabled") { }

        public override bool AppliesToLocations()
        {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpRuntimeSection = webConfigWrapper.GetHttpRuntimeSection();
            // A false value inherited from a parent file is dropped by the raw-XML check that
            // follows.
            if (!httpRuntimeSection.EnableHeaderChecking)
            {
                var configFileText = webConfigWrapper.CreateSnippet(httpRuntimeSection.SectionInformation.GetRawXml());
                if (webConfigWrapper.VerifyAttributeValue(httpRuntimeSection.SectionInformation.GetRawXml(), "enableHeaderChecking", "false"))
                {
                    result.Add(CreateFinding("header-checking-disabled", webConfigWrapper, configFileText));
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
            var attrNode = node.Attributes["enableHeaderChecking"];
            if (attrNode != null)
            {
                // The match is exact and case-sensitive; a missing attribute gives no finding.
                if (attrNode.Value == "false")
                {
                    result.Add(CreateFinding("header-checking-disabled", webConfigWrapper, node.InnerXml));
                }
            }
        }
    }
}
