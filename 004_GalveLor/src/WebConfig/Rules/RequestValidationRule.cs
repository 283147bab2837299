/*
 * Reports pages-level request validation turned off. From framework major version 4, it does so
 * only when the runtime's request validation mode is 2.0. Both Evaluate and EvaluateWithOnlyXml
 * first work out this gate. Evaluate reads it from the effective httpRuntime section, and
 * EvaluateWithOnlyXml from the httpRuntime XML node. Each then looks for validateRequest written
 * as false in the pages section.
 */
using System;
using System.Collections.Generic;
using System.Web.Configuration;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class RequestValidationRule : BaseWebConfigRule
    {
        /// <summary>
        /// The request validation mode the rule needs on framework 4 and later. It is compared for
        /// equality, so 2.0 is the only value that lets the rule run.
        /// </summary>
        private static Version RULE_MAX_VERSION = new Version(2, 0);

        public RequestValidationRule() : base("request-validation-disabled") { }

        public override bool AppliesToLocations()
        {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var showRule = true;
            // Below major version 4, showRule stays true and the pages check always runs. For
            // example, framework 3.5 skips the mode test, while 4.0 requires RequestValidationMode
            // == 2.0.
            if (webConfigWrapper.FrameworkVersion.Major >= 4)
            {
                // Any other mode, such as 4.0, sets showRule to false and ends the evaluation
                // without a finding.
                showRule = webConfigWrapper.GetHttpRuntimeSection().RequestValidationMode == RULE_MAX_VERSION;
            }
            if (showRule)
            {
                var pagesSection = webConfigWrapper.GetPagesSection();
                if (pagesSection.ValidateRequest != true)
                {
                    // Here the raw-XML check runs before the snippet is built, so a snippet is
                    // created only when a finding follows.
                    if (webConfigWrapper.VerifyAttributeValue(pagesSection.SectionInformation.GetRawXml(), "validateRequest", "false"))
                    {
                        var configFileText = webConfigWrapper.CreateSnippet(pagesSection.SectionInformation.GetRawXml());
                        result.Add(CreateFinding("request-validation-disabled", webConfigWrapper, configFileText));
                    }
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var showRule = true;
            if (webConfigWrapper.FrameworkVersion.Major >= 4)
            {
                var node = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
                var attrNode = node.Attributes["requestValidationMode"];
                // The gate needs the attribute to be present and its text to be exactly "2.0". A
                // missing attribute or other text such as "4.0" turns the rule off.
                showRule = attrNode != null && attrNode.Value == "2.0";
            }
            if (showRule)
            {
                var pagesNode = webConfigWrapper.GetNodeForSection(SectionName.Pages);
                var validateNode = pagesNode.Attributes["validateRequest"];
                if (validateNode != null)
                {
                    // An exact "false" is required; the pages node's InnerXml is the snippet.
                    if (validateNode.Value == "false")
                    { 
                        result.Add(CreateFinding("request-validation-disabled", webConfigWrapper, pagesNode.InnerXml));
                    }
                }
            }
        }
    }
}
