/*
 * Reports forms authentication whose cookie does not require SSL. Evaluate applies to the
 * application root file in Forms mode, and EvaluateWithOnlyXml reads the attribute on the parsed
 * forms node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class FormsAuthSSLRule : BaseWebConfigRule
    {
        public FormsAuthSSLRule() : base("forms-auth-ssl") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig() &&
                webConfigWrapper.GetAuthenticationSection().Mode == AuthenticationMode.Forms &&
                !webConfigWrapper.GetFormsConfiguration().RequireSSL)
            {
                // Only the presence of the forms element is confirmed. A forms element without
                // requireSSL is therefore reported as well, because the effective value then
                // defaults to false.
                if (webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth))
                {
                    string snippet = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("forms-auth-ssl", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var formsAuthNode = webConfigWrapper.GetNodeForSection(SectionName.FormsAuth);
            var requireSSLAttr = formsAuthNode.Attributes["requireSSL"];
            // This path reports only an explicit requireSSL="false".
            if (requireSSLAttr != null && requireSSLAttr.Value == "false")
            {
                string snippet = formsAuthNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("forms-auth-ssl", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
