/*
 * Reports pages configuration that turns off the view state MAC, under id
 * "viewstate-mac-disabled". There is no application-root restriction, and the rule also applies to
 * location elements. Evaluate requires the parsed PagesSection flag and the literal
 * enableViewStateMac="false" to agree. EvaluateWithOnlyXml checks the attribute on the raw pages
 * node.
 */
using System.Collections.Generic;
using System.Web.Configuration;

using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Resources.Scoring;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class ViewstateValidationRule : BaseWebConfigRule
    {
        public ViewstateValidationRule() : base("viewstate-mac-disabled")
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

			// A false parsed flag alone is not reported. VerifyAttributeValue must also find the
			// attribute spelled out as "false" in the section's raw XML.
			if (section.EnableViewStateMac == false &&
                webConfigWrapper.VerifyAttributeValue(section.SectionInformation.GetRawXml(), "enableViewStateMac", "false"))
			{
				var snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
				FindingDTM finding = CreateFinding("viewstate-mac-disabled", webConfigWrapper, snippet);
                result.Add(finding);
			}
		}

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.Pages);

            var enableViewStateMacAttribute = attributes.Attributes["enableViewStateMac"];
            // Only an exact, lowercase "false" adds a finding. A missing attribute or any other
            // value adds nothing.
            if (enableViewStateMacAttribute != null && enableViewStateMacAttribute.Value == "false")
            {
                FindingDTM finding = CreateFinding("viewstate-mac-disabled", webConfigWrapper, attributes.InnerXml);
                result.Add(finding);
            }
        }
	}
}
