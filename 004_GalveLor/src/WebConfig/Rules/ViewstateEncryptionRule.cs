/*
 * Reports pages configuration that turns off view state encryption, under id
 * "viewstate-encryption-disabled". There is no application-root restriction, and the rule also
 * applies to location elements. Evaluate requires both the parsed PagesSection mode and the
 * literal attribute to say Never. EvaluateWithOnlyXml checks only the raw attribute.
 */
using System.Collections.Generic;
using System.Web.Configuration;
using System.Web.UI;

using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Resources.Scoring;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class ViewstateEncryptionRule : BaseWebConfigRule
    {
        public ViewstateEncryptionRule() : base("viewstate-encryption-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            // returns true if this rule also applies to locations inside the web.config
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
			PagesSection section = webConfigWrapper.GetPagesSection();

			// The parsed enum must be Never, and VerifyAttributeValue must find the literal
			// "Never" in the raw XML. A mode that comes out as Never only from the parsed section
			// is therefore not reported.
			if (section.ViewStateEncryptionMode == ViewStateEncryptionMode.Never &&
                webConfigWrapper.VerifyAttributeValue(section.SectionInformation.GetRawXml(), "viewStateEncryptionMode", "Never"))
			{
				var snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
				FindingDTM finding = CreateFinding("viewstate-encryption-disabled", webConfigWrapper, snippet);
                result.Add(finding);
			}
		}

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.Pages);

            var alwaysUsePathAttribute = attributes.Attributes["viewStateEncryptionMode"];
            // This variable holds the viewStateEncryptionMode attribute. The match is
            // case-sensitive, so "Always", "Auto" or a missing attribute add nothing.
            if (alwaysUsePathAttribute != null && alwaysUsePathAttribute.Value == "Never")
            {
                FindingDTM finding = CreateFinding("viewstate-encryption-disabled", webConfigWrapper, attributes.InnerXml);
                result.Add(finding);
            }
        }
	}
}
