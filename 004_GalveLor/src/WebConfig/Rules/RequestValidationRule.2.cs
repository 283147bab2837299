/*
 * Reports request validation that is turned off in the pages section. On framework 4 and later it
 * does so only when httpRuntime uses request validation mode 2.0. Evaluate reads the loaded
 * sections, and EvaluateWithOnlyXml applies the same two-step decision to the parsed httpRuntime
 * and pages nodes.
 */
using DalteNo.TeamServerMessages.Finding;
using System;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    public class RequestValidationRule : BaseWebConfigRule
    {
        /// <summary>
        /// Compared with the runtime's RequestValidationMode using Version's value inequality, so a
        /// mode such as 4.0 counts as different.
        /// </summary>
        private static Version RequestValidationModeTwo = new Version(2, 0);
        
        public RequestValidationRule() : base("request-validation-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            bool shouldCheckRequestValidation = true;
            // From framework 4 onward, pages validateRequest takes effect only in validation mode
            // 2.0, so any other mode skips the check. On frameworks below 4 the check always runs.
            if (webConfigWrapper.FrameworkVersion.Major >= 4)
            {
                HttpRuntimeSection httpRuntime = webConfigWrapper.GetHttpRuntimeSection();
                if (httpRuntime.RequestValidationMode != RequestValidationModeTwo)
                {
                    shouldCheckRequestValidation = false;
                }
            }

            if (shouldCheckRequestValidation)
            {
                PagesSection pagesSection = webConfigWrapper.GetPagesSection();
                if (!pagesSection.ValidateRequest)
                {
                    // A false effective value needs validateRequest="false" in this section's raw
                    // XML, according to the wrapper, before a finding is added.
                    if (webConfigWrapper.VerifyAttributeValue(pagesSection.SectionInformation.GetRawXml(), "validateRequest", "false"))
                    {
                        string snippet = webConfigWrapper.CreateSnippet(pagesSection.SectionInformation.GetRawXml());
                        FindingDTM finding = BaseWebConfigRule.CreateFinding("request-validation-disabled", webConfigWrapper, snippet);
                        result.Add(finding);
                    }
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            bool shouldCheckRequestValidation = true;
            if (webConfigWrapper.FrameworkVersion.Major >= 4)
            {
                var httpRuntimeNode = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
                if (httpRuntimeNode == null)
                {
                    // On framework 4 or later, a missing httpRuntime node ends the method before
                    // pages is read.
                    return;
                }
                var requestValidationModeAttr = httpRuntimeNode.Attributes["requestValidationMode"];
                // A missing requestValidationMode attribute is treated like a mode other than 2.0.
                // The value must be exactly the string "2.0".
                if (requestValidationModeAttr == null || requestValidationModeAttr.Value != "2.0")
                {
                    shouldCheckRequestValidation = false;
                }
            }

            if (shouldCheckRequestValidation)
            {
                var pagesNode = webConfigWrapper.GetNodeForSection(SectionName.Pages);
                // A missing pages node ends the check with no finding.
                if (pagesNode == null)
                {
                    return;
                }
                var validateRequestAttr = pagesNode.Attributes["validateRequest"];
                // Only an exact, case-sensitive "false" is reported.
                if (validateRequestAttr != null && validateRequestAttr.Value == "false")
                {
                    string snippet = pagesNode.InnerXml; // node is already a snippet
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("request-validation-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }
    }
}
