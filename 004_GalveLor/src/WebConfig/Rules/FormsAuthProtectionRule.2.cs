/*
 * Reports forms authentication cookies that are not fully protected. Evaluate checks only the
 * application root file using Forms mode, while EvaluateWithOnlyXml reads the forms node's
 * protection attribute.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class FormsAuthProtectionRule : BaseWebConfigRule
    {
        public FormsAuthProtectionRule() : base("forms-auth-protection") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // The conditions short-circuit from left to right: non-root files stop at once, and
            // the forms settings are read only when the mode is Forms.
            if (webConfigWrapper.IsApplicationRootWebConfig() && 
                webConfigWrapper.GetAuthenticationSection().Mode == AuthenticationMode.Forms && 
                webConfigWrapper.GetFormsConfiguration().Protection != FormsProtectionEnum.All)
            {
                // The forms element must be present according to the wrapper's file read. The
                // snippet shows the enclosing authentication section.
                if (webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth))
                {
                    string snippet = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("forms-auth-protection", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var formsAuthNode = webConfigWrapper.GetNodeForSection(SectionName.FormsAuth);
            var protectionAttr = formsAuthNode.Attributes["protection"];
            // Any present value other than exactly "All" is reported. This path does not check for
            // the root file or for Forms mode.
            if (protectionAttr != null && protectionAttr.Value != "All")
            {
                string snippet = formsAuthNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("forms-auth-protection", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
