/*
 * Reports a pages element that turns event validation off, in one of two ways. Evaluate reads the
 * effective pages section, then checks its raw XML to confirm that enableEventValidation is
 * written as false. EvaluateWithOnlyXml reads the pages XML node directly and reports the
 * attribute when its text is false.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class CheckEventValidation : BaseWebConfigRule
    {
        public CheckEventValidation() : base("event-validation-disabled") { }

        public override bool AppliesToLocations()
        {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var pagesSection = webConfigWrapper.GetPagesSection();
            // The effective value can come from a parent file. The raw-XML check below narrows the
            // finding to a section that spells the attribute out as false.
            if (!pagesSection.EnableEventValidation)
            {
                var configFileText = webConfigWrapper.CreateSnippet(pagesSection.SectionInformation.GetRawXml());
                if (webConfigWrapper.VerifyAttributeValue(pagesSection.SectionInformation.GetRawXml(), "enableEventValidation", "false"))
                {
                    result.Add(CreateFinding("event-validation-disabled", webConfigWrapper, configFileText));
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.Pages);
            // A file with no pages element yields no finding.
            if (node == null)
            {
                return;
            }
            var attrNode = node.Attributes["enableEventValidation"];
            if (attrNode != null)
            {
                // The comparison is exact and case-sensitive, so "False" is not reported; the
                // node's InnerXml becomes the finding's snippet.
                if (attrNode.Value == "false")
                {
                    result.Add(CreateFinding("event-validation-disabled", webConfigWrapper, node.InnerXml));
                }
            }
        }
    }
}
