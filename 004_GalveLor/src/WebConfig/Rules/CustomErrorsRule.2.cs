/*
 * Reports a finding when custom errors are switched off. Evaluate checks the loaded customErrors
 * section, and EvaluateWithOnlyXml checks the parsed node's mode attribute.
 */
using DalteNo.TeamServerMessages.Finding;
using System;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    public class CustomErrorsRule : BaseWebConfigRule
    {
        public CustomErrorsRule() : base("custom-errors-off")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            CustomErrorsSection customErrorsSection = webConfigWrapper.GetCustomErrorsSection();
            // An Off mode must also appear as mode="Off" in this section's raw XML, according to
            // the wrapper, before a finding is added.
            if (customErrorsSection.Mode == CustomErrorsMode.Off)
            {
                if (webConfigWrapper.VerifyAttributeValue(customErrorsSection.SectionInformation.GetRawXml(), "mode", "Off"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(customErrorsSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("custom-errors-off", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var customErrorsNode = webConfigWrapper.GetNodeForSection(SectionName.CustomErrors);
            var modeAttr = customErrorsNode.Attributes["mode"];
            // This comparison ignores case, so "off" and "OFF" also match.
            if (modeAttr != null && string.Equals(modeAttr.Value, "Off", StringComparison.OrdinalIgnoreCase))
            {
                string snippet = customErrorsNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("custom-errors-off", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
