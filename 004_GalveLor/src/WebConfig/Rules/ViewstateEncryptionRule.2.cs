/*
 * Flags pages configuration that turns view state encryption off with Never. Evaluate has no
 * root-file check and needs both the parsed ViewStateEncryptionMode and the raw XML attribute to
 * say Never. EvaluateWithOnlyXml reads the same attribute on the pages node.
 */
using System.Collections.Generic;
using System.Web.Configuration;
using System.Web.UI;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    internal class ViewstateEncryptionRule : BaseWebConfigRule
    {
        public ViewstateEncryptionRule()
            : base("viewstate-encryption-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            PagesSection pagesConfig = webConfigWrapper.GetPagesSection();
            // Both the parsed enum value and the wrapper's check of the raw section XML for
            // viewStateEncryptionMode set to Never must pass.
            if (pagesConfig.ViewStateEncryptionMode == ViewStateEncryptionMode.Never &&
                webConfigWrapper.VerifyAttributeValue(pagesConfig.SectionInformation.GetRawXml(), "viewStateEncryptionMode", "Never"))
            {
                string snippet = webConfigWrapper.CreateSnippet(pagesConfig.SectionInformation.GetRawXml());
                result.Add(CreateFinding("viewstate-encryption-disabled", webConfigWrapper, snippet));
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode pagesNode = webConfigWrapper.GetNodeForSection(SectionName.Pages);

            XmlAttribute viewStateEncryptionModeAttribute = pagesNode.Attributes["viewStateEncryptionMode"];
            // Exact, case-sensitive match on Never; the pages node's InnerXml becomes the snippet
            // as it is.
            if (viewStateEncryptionModeAttribute != null && viewStateEncryptionModeAttribute.Value == "Never")
            {
                result.Add(CreateFinding("viewstate-encryption-disabled", webConfigWrapper, pagesNode.InnerXml));
            }
        }
    }
}
