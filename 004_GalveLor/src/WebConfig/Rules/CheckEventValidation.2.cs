/*
 * Reports a finding when event validation is turned off in the pages section. Evaluate uses the
 * loaded configuration, and EvaluateWithOnlyXml uses the parsed pages node alone.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class CheckEventValidation : BaseWebConfigRule
    {
        public CheckEventValidation() : base("event-validation-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            PagesSection pagesSection = webConfigWrapper.GetPagesSection();
            // A false effective value is not enough on its own; the wrapper must also confirm
            // enableEventValidation="false" in this section's raw XML.
            if (!pagesSection.EnableEventValidation)
            {
                if (webConfigWrapper.VerifyAttributeValue(pagesSection.SectionInformation.GetRawXml(), "enableEventValidation", "false"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(pagesSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("event-validation-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var pagesNode = webConfigWrapper.GetNodeForSection(SectionName.Pages);
            // A missing pages node ends the check with no finding.
            if (pagesNode == null)
            {
                return;
            }
            var enableEventValidationAttr = pagesNode.Attributes["enableEventValidation"];
            // The value must match "false" exactly and is case-sensitive; any other value, or no
            // attribute, is ignored.
            if (enableEventValidationAttr != null && enableEventValidationAttr.Value == "false")
            {
                string snippet = pagesNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("event-validation-disabled", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
