/*
 * Reports an httpRuntime maxRequestLength above 4096. Evaluate compares the effective
 * MaxRequestLength, then checks that the section's own raw XML also holds a value greater than
 * 4096. EvaluateWithOnlyXml parses the attribute text from the httpRuntime XML node and applies
 * the same limit.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class MaxRequestLengthRule : BaseWebConfigRule
    {
        public MaxRequestLengthRule() : base("max-request-length") { }

        public override bool AppliesToLocations()
        {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpRuntimeSection = webConfigWrapper.GetHttpRuntimeSection();
            var maxReqLength = httpRuntimeSection.MaxRequestLength;
            // For example, maxRequestLength="8192" gives 8192 > 4096 and moves on to the raw-XML
            // check. A value of exactly 4096 is not reported.
            if (maxReqLength > 4096)
            {
                var configFileText = webConfigWrapper.CreateSnippet(httpRuntimeSection.SectionInformation.GetRawXml());
                // The raw-XML check must also find the attribute above 4096, so a large value
                // inherited from elsewhere is not reported for this file.
                if (webConfigWrapper.VerifyAttributeValueIsGreaterThan(httpRuntimeSection.SectionInformation.GetRawXml(), 4096, "maxRequestLength"))
                {
                    result.Add(CreateFinding("max-request-length", webConfigWrapper, configFileText));
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
            var attrNode = node.Attributes["maxRequestLength"];
            if (attrNode != null && attrNode.Value != "false")
            {
                int reqLength;
                // Text that is not an integer fails TryParse and is skipped without a finding. A
                // parsed value takes the same greater-than-4096 test as Evaluate.
                bool success = int.TryParse(attrNode.Value, out reqLength);
                if (success)
                {
                    if (reqLength > 4096)
                    {
                        result.Add(CreateFinding("max-request-length", webConfigWrapper, node.InnerXml));
                    }
                }
            }
        }
    }
}
