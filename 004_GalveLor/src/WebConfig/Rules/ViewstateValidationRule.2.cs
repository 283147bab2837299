/*
 * Flags pages configuration that disables the view state MAC. Evaluate has no root-file check and
 * needs the parsed EnableViewStateMac to be false and the raw XML to carry enableViewStateMac
 * false. EvaluateWithOnlyXml checks that attribute on the pages node.
 */
using System.Collections.Generic;
using System.Web.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    public class ViewstateValidationRule : BaseWebConfigRule
    {
        public ViewstateValidationRule()
            : base("viewstate-mac-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            PagesSection pagesConfig = webConfigWrapper.GetPagesSection();

            // Both gates must pass before the whole pages section is turned into a snippet.
            if (!pagesConfig.EnableViewStateMac && webConfigWrapper.VerifyAttributeValue(pagesConfig.SectionInformation.GetRawXml(), "enableViewStateMac", "false"))
            {
                string snippet = webConfigWrapper.CreateSnippet(pagesConfig.SectionInformation.GetRawXml());
                result.Add(CreateFinding("viewstate-mac-disabled", webConfigWrapper, snippet));
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode pagesNode = webConfigWrapper.GetNodeForSection(SectionName.Pages);

            XmlAttribute enableViewStateMac = pagesNode.Attributes["enableViewStateMac"];

            // Only the exact lowercase false matches; a missing attribute adds no finding.
            if (enableViewStateMac != null && enableViewStateMac.Value == "false")
            {
                result.Add(CreateFinding("viewstate-mac-disabled", webConfigWrapper, pagesNode.InnerXml));
            }
        }
    }
}
