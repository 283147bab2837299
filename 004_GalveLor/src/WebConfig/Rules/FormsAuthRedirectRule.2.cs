/*
 * Reports forms authentication that allows cross-application redirects. Evaluate applies to the
 * application root file in Forms mode, and EvaluateWithOnlyXml reads the attribute on the parsed
 * forms node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class FormsAuthRedirectRule : BaseWebConfigRule
    {
        public FormsAuthRedirectRule() : base("forms-auth-redirect") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig() &&
                webConfigWrapper.GetAuthenticationSection().Mode == AuthenticationMode.Forms &&
                webConfigWrapper.GetFormsConfiguration().EnableCrossAppRedirects)
            {
                // The effective flag must be backed by enableCrossAppRedirects="true" read from
                // the file's forms element.
                if (webConfigWrapper.VerifyAttributeValueByFileRead(SectionName.FormsAuth, "enableCrossAppRedirects", "true"))
                {
                    // The snippet comes from the authentication section, which encloses the forms
                    // element.
                    string snippet = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("forms-auth-redirect", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var formsAuthNode = webConfigWrapper.GetNodeForSection(SectionName.FormsAuth);
            var enableCrossAppRedirectsAttr = formsAuthNode.Attributes["enableCrossAppRedirects"];
            // Only an attribute equal to "true" in a case-sensitive comparison is reported; the
            // root-file and Forms-mode checks are not applied on this path.
            if (enableCrossAppRedirectsAttr != null && enableCrossAppRedirectsAttr.Value == "true")
            {
                string snippet = formsAuthNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("forms-auth-redirect", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
